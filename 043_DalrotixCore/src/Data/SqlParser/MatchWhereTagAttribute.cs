/*
 * Matches the one-word WHERE tag, using WhereTag's public name constant.
 */
using System;

namespace Dalrotix.Core.Data.SqlParser;

[AttributeUsage(AttributeTargets.All)]
public class MatchWhereTagAttribute : MatchSimpleOneWordTagAttribute
{
    protected override string Name => WhereTag.cTagName;
}
