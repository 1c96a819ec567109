/*
 * Reports a match wherever QuotedIdentifierTag's static start check returns a non-negative
 * position.
 */
using System;

namespace Dalrotix.Core.Data.SqlParser;

[AttributeUsage(AttributeTargets.All)]
public class MatchQuotedIdentifierTagAttribute : MatchTagAttributeBase
{
	internal override bool Match(string sql, int position)
	{
		return QuotedIdentifierTag.MatchStartStatic(sql, position) >= 0;
	}
}
