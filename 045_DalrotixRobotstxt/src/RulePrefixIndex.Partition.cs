using System.Collections.Generic;

namespace Dalrotix.Robotstxt;

internal sealed partial class RulePrefixIndex
{
	/// <summary>
	/// Groups the candidate rules (positions into entries, longest first) by the key bytes
	/// [prefixOffset, prefixOffset + prefixWidth) of their literal prefix. Rules whose literal prefix
	/// does not reach past the key, or that contain a '$', form group 0, the fallback. At the top
	/// level a group of at least MinimumChildRules rules is split again on the next key bytes; the
	/// child's fallback then holds the group's rules too short for that next key (Candidates hands
	/// them back as shortPrefixes). Each group keeps the candidates' order.
	/// </summary>
	private static RulePrefixIndex Partition(ReadOnlySpan<byte> arena,
		ReadOnlySpan<RobotsAgentView.Entry> entries,
		ReadOnlySpan<RobotsAgentView.WildcardPlan> wildcards,
		ReadOnlySpan<int> candidates, int prefixOffset, int prefixWidth)
	{
		var keyEnd = prefixOffset + prefixWidth;
		var groups = new Dictionary<ulong, int>();
		var members = new List<List<int>> { new() };

		foreach (var index in candidates)
		{
			var entry = entries[index];
			var pattern = arena.Slice(entry.Offset, entry.Length);
			if (LiteralPrefixLength(entry, pattern, wildcards) < keyEnd)
			{
				members[0].Add(index);
				continue;
			}

			var key = ReadKey(pattern[prefixOffset..], prefixWidth);
			if (!groups.TryGetValue(key, out var group))
			{
				group = members.Count;
				groups.Add(key, group);
				members.Add(new List<int>());
			}

			members[group].Add(index);
		}

		var starts = new int[members.Count + 1];
		var positions = new int[candidates.Length];
		RulePrefixIndex[]? children = null;
		var used = 0;

		for (var group = 0; group < members.Count; group++)
		{
			starts[group] = used;
			members[group].CopyTo(positions, used);
			used += members[group].Count;

			if (group > 0 && prefixOffset == 0 && members[group].Count >= MinimumChildRules)
			{
				children ??= new RulePrefixIndex[members.Count];
				children[group] = Partition(arena, entries, wildcards,
					positions.AsSpan(starts[group], members[group].Count), keyEnd, prefixWidth);
			}
		}

		starts[members.Count] = used;
		return new RulePrefixIndex(groups, starts, positions, prefixOffset, prefixWidth, children);
	}

	/// <summary>
	/// How many leading pattern bytes every matching path must repeat exactly: up to the first '*',
	/// or 0 for a pattern holding a '$'.
	/// </summary>
	private static int LiteralPrefixLength(in RobotsAgentView.Entry entry, ReadOnlySpan<byte> pattern,
		ReadOnlySpan<RobotsAgentView.WildcardPlan> wildcards)
	{
		if (pattern.IndexOf((byte)'$') >= 0)
		{
			return 0;
		}

		return entry.Kind switch
		{
			RobotsAgentView.PatternKind.Literal => entry.Length,
			RobotsAgentView.PatternKind.Wildcard => entry.Star,
			RobotsAgentView.PatternKind.CompiledWildcard => wildcards[entry.Star].FirstStar,
			_ => 0
		};
	}
}
