/*
 * Matcher attribute naming the ORDER_BY tag and supplying its two keywords, ORDER then BY.
 */
using System;

namespace Dalrotix.Core.Data.SqlParser;

[AttributeUsage(AttributeTargets.All)]
public class MatchOrderByTagAttribute : MatchSimpleTwoWordTagAttribute
{
	protected override string Name => "ORDER_BY";

	protected override string FirstWord => "ORDER";

	protected override string SecondWord => "BY";
}
