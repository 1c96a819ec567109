/*
 * Matches FROM, sharing FromTag's constant so the two names stay identical.
 */
using System;

namespace Dalrotix.Core.Data.SqlParser;

[AttributeUsage(AttributeTargets.All)]
public class MatchFromTagAttribute : MatchSimpleOneWordTagAttribute
{
	protected override string Name => FromTag.cTagName;
}
