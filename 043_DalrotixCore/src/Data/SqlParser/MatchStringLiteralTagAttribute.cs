/*
 * Matches a string literal at a position; any non-negative result from
 * StringLiteralTag.MatchStartStatic counts as a match.
 */
using System;
using System.Linq;

namespace Dalrotix.Core.Data.SqlParser;

[AttributeUsage(AttributeTargets.All)]
public class MatchStringLiteralTagAttribute : MatchTagAttributeBase
{
    internal override bool Match(string sql, int position)
    {
        return StringLiteralTag.MatchStartStatic(sql, position) >= 0;
    }
}
