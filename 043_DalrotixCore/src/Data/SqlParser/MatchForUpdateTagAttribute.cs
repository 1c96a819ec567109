/*
 * Matcher attribute naming the FOR_UPDATE tag and supplying its two keywords, FOR then UPDATE.
 */
using System;

namespace Dalrotix.Core.Data.SqlParser;

[AttributeUsage(AttributeTargets.All)]
public class MatchForUpdateTagAttribute : MatchSimpleTwoWordTagAttribute
{
	protected override string Name => "FOR_UPDATE";

	protected override string FirstWord => "FOR";

	protected override string SecondWord => "UPDATE";
}
