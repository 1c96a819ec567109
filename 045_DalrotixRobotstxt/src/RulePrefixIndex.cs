using System.Buffers.Binary;
using System.Collections.Generic;

namespace Dalrotix.Robotstxt;

// Buckets an agent's rules by the leading path bytes each could possibly
// match, so evaluation only runs the rules that share a URL's own prefix.
//
// The index is built over the already merged and deduplicated rule set and
// stores indices into it, so a rule that was dropped before shading can never
// become visible here.
//
// A rule lands in the deepest bucket its literal prefix still registers as
// matching, or stays on the shallow fallback list when none does - because it
// contains a '$', is shorter than the bucket depth, or begins with a wildcard.
internal sealed partial class RulePrefixIndex
{
	private const int MinimumRules = 256;
	private const int MinimumSmallRules = 16;
	private const int MinimumChildRules = 128;

	private readonly Dictionary<ulong, int> _groups;
	private readonly int[] _starts;
	private readonly int[] _positions;
	private readonly RulePrefixIndex[]? _children;
	private readonly int _prefixOffset;
	private readonly int _prefixWidth;

	private RulePrefixIndex(Dictionary<ulong, int> groups, int[] starts, int[] positions,
		int prefixOffset, int prefixWidth, RulePrefixIndex[]? children)
	{
		_groups = groups;
		_starts = starts;
		_positions = positions;
		_prefixOffset = prefixOffset;
		_prefixWidth = prefixWidth;
		_children = children;
	}

	/// <summary>
	/// Group 0 holds the fallback rules, stored at positions [0, _starts[1]).
	/// </summary>
	public ReadOnlySpan<int> Fallback => _positions.AsSpan(0, _starts[1]);

	public ReadOnlySpan<int> Candidates(ReadOnlySpan<byte> path, out ReadOnlySpan<int> shortPrefixes)
	{
		shortPrefixes = default;
		// A path too short to supply a full key yields no bucket candidates.
		if (path.Length < _prefixOffset + _prefixWidth ||
		    !_groups.TryGetValue(ReadKey(path[_prefixOffset..], _prefixWidth), out var group))
		{
			return default;
		}

		var child = _children?[group];
		if (child is not null)
		{
			// The child's fallback rules matched this level's key but are too short for the
			// child's key, so they are returned through shortPrefixes.
			shortPrefixes = child.Fallback;
			return child.Candidates(path, out _);
		}

		return _positions.AsSpan(_starts[group], _starts[group + 1] - _starts[group]);
	}

	public static RulePrefixIndex? Create(ReadOnlySpan<byte> arena,
		ReadOnlySpan<RobotsAgentView.Entry> entries,
		ReadOnlySpan<RobotsAgentView.WildcardPlan> wildcards)
	{
		// Below 16 rules no index is built, and the caller gets null.
		if (entries.Length < MinimumSmallRules)
		{
			return null;
		}

		// 4-byte keys below 256 rules, 8-byte keys from 256 up.
		var prefixWidth = entries.Length < MinimumRules ? 4 : 8;
		using var shallow = new PooledList<int>();
		for (var index = 0; index < entries.Length; index++)
		{
			shallow.Add(index);
		}

		return Partition(arena, entries, wildcards, shallow.AsSpan(), 0, prefixWidth);
	}

	private static ulong ReadKey(ReadOnlySpan<byte> value, int width)
	{
		// The key is the next width bytes read little-endian. A 4-byte read is zero-extended to
		// the ulong key.
		return width == 8
			? BinaryPrimitives.ReadUInt64LittleEndian(value)
			: BinaryPrimitives.ReadUInt32LittleEndian(value);
	}
}
