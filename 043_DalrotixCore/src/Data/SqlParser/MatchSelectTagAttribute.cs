/*
 * Matches SELECT, sharing SelectTag's constant so the two names stay identical.
 */
using System;

namespace Dalrotix.Core.Data.SqlParser;

[AttributeUsage(AttributeTargets.All)]
public class MatchSelectTagAttribute : MatchSimpleOneWordTagAttribute
{
	protected override string Name => SelectTag.cTagName;
}
