/*
 * Matcher attribute naming the GROUP_BY tag and supplying its two keywords, GROUP then BY.
 */
using System;

namespace Dalrotix.Core.Data.SqlParser;

[AttributeUsage(AttributeTargets.All)]
public class MatchGroupByTagAttribute : MatchSimpleTwoWordTagAttribute
{
	protected override string Name => "GROUP_BY";

	protected override string FirstWord => "GROUP";

	protected override string SecondWord => "BY";
}
