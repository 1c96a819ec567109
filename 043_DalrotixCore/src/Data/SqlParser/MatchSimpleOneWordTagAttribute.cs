/*
 * Subclasses supply Name, and a non-negative SimpleOneWordTag.MatchStart result for that name
 * counts as a match.
 */
namespace Dalrotix.Core.Data.SqlParser;

public abstract class MatchSimpleOneWordTagAttribute : MatchTagAttributeBase
{
	protected abstract string Name { get; }

	internal override bool Match(string sql, int position)
	{
		return SimpleOneWordTag.MatchStart(Name, sql, position) >= 0;
	}
}
