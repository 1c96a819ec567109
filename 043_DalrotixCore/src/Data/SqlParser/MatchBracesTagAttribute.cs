/*
 * Reports a match wherever BracesTag's static start check returns a non-negative result.
 */
using System;

namespace Dalrotix.Core.Data.SqlParser;

[AttributeUsage(AttributeTargets.All)]
public class MatchBracesTagAttribute : MatchTagAttributeBase
{
	internal override bool Match(string sql, int position)
	{
		return BracesTag.MatchStartStatic(sql, position) >= 0;
	}
}
