/*
 * Decides whether a URL may be fetched by given user agents under a robots.txt body.
 * AllowedByRobots reduces the URL to its path and stores it in _pathBuffer. It then lets
 * RobotsTxt.Parse call this object back as an IRobotsParseHandler: user-agent lines decide whether
 * the following rules belong to the global or a specific group, and each matching allow or
 * disallow rule competes by pattern length. HandleRobotsEnd turns the best matches into results
 * that Disallow, DisallowIgnoreGlobal and MatchingLine read, so those hold the last parse.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Dalrotix.Robotstxt;

public interface IRobotsParseHandler
{
	void HandleRobotsStart();
	void HandleRobotsEnd();
	void HandleUserAgent(int lineNum, ReadOnlySpan<byte> value);
	void HandleAllow(int lineNum, ReadOnlySpan<byte> value);
	void HandleDisallow(int lineNum, ReadOnlySpan<byte> value);
	void HandleSitemap(int lineNum, ReadOnlySpan<byte> value);
	void HandleUnknownAction(int lineNum, ReadOnlySpan<byte> action, ReadOnlySpan<byte> value);

	/// <summary>
	/// Default no-op, so handlers that ignore per-line details need not implement it.
	/// </summary>
	void ReportLineMetadata(int lineNum, in LineMetadata metadata)
	{
	}
}

public readonly struct LineMetadata
{
	public bool IsEmpty { get; init; }
	public bool HasComment { get; init; }
	public bool IsComment { get; init; }
	public bool HasDirective { get; init; }
	public bool IsAcceptableTypo { get; init; }
	public bool IsLineTooLong { get; init; }
	public bool IsMissingColonSeparator { get; init; }
}

public sealed class RobotsMatcher : IRobotsParseHandler
{
	/// <summary>
	/// Normalized path of the URL under test, kept between AllowedByRobots and the parse callbacks;
	/// only the first _pathLength bytes are valid, since the array is reused and only grows.
	/// </summary>
	private byte[] _pathBuffer = [];

	private MatchHierarchy _allow;
	private MatchHierarchy _disallow;

	private bool _seenGlobalAgent;
	private bool _seenSpecificAgent;
	private bool _everSeenSpecificAgent;
	/// <summary>
	/// Set once a rule line follows user-agent lines, so the next user-agent line starts a new
	/// group instead of extending this one.
	/// </summary>
	private bool _seenSeparator;
	private int _pathLength;

	private string[]? _oneAgent;
	private IReadOnlyList<string>? _userAgents;

	private bool _disallowResult;
	private bool _disallowIgnoreGlobalResult;

	private void EnsurePathBuffer(int length)
	{
		if (_pathBuffer.Length >= length)
		{
			return;
		}

		// Growth at least doubles, is capped at Array.MaxLength and never goes below 256; e.g. a
		// 256-byte buffer asked for 300 bytes becomes 512.
		var doubled = Math.Min((long)_pathBuffer.Length * 2, Array.MaxLength);
		_pathBuffer = new byte[Math.Max(length, Math.Max((int)doubled, 256))];
	}

	public static bool IsValidUserAgentToObey(ReadOnlySpan<char> userAgent)
	{
		if (userAgent.Length == 0)
		{
			return false;
		}

		var extracted = ExtractUserAgent(userAgent);
		// True only when the whole string is ASCII letters, '-' and '_': "Foo-Bar" passes,
		// "Foo/1.0" does not.
		return extracted.SequenceEqual(userAgent);
	}

	public bool AllowedByRobots(ReadOnlySpan<byte> robotsBody,
		IReadOnlyList<string> userAgents,
		string url)
	{
		// The extra leading byte lets GetPathFromBuffer write a '/' in place in front of a path
		// that lacks one.
		var maxPathBytes = checked(System.Text.Encoding.UTF8.GetMaxByteCount(url.Length) + 1);
		byte[]? rentedPath = null;
		var pathBytesBuffer = maxPathBytes <= RobotsTxtParser.StackBufferSize
			? stackalloc byte[maxPathBytes]
			: rentedPath = ArrayPool<byte>.Shared.Rent(maxPathBytes);
		try
		{
			var pathBytesLength = System.Text.Encoding.UTF8.GetBytes(url.AsSpan(), pathBytesBuffer[1..]);
			var path = RobotsTxtParser.GetPathFromBuffer(pathBytesBuffer, pathBytesLength);
			EnsurePathBuffer(path.Length);
			// The path is copied out because pathBytesBuffer is stack or pooled memory that is
			// gone once this block ends, while the callbacks run later.
			path.CopyTo(_pathBuffer);
			_pathLength = path.Length;
		}
		finally
		{
			if (rentedPath is not null)
			{
				ArrayPool<byte>.Shared.Return(rentedPath);
			}
		}

		_userAgents = userAgents;
		// Parsing drives the Handle* callbacks below, and HandleRobotsEnd stores the verdict read
		// on the next line.
		RobotsTxt.Parse(robotsBody, this);
		return !_disallowResult;
	}

	public bool OneAgentAllowedByRobots(ReadOnlySpan<byte> robotsTxt,
		string userAgent,
		string url)
	{
		// The one-element array is reused across calls instead of allocating a list per call.
		_oneAgent ??= new string[1];
		_oneAgent[0] = userAgent;
		return AllowedByRobots(robotsTxt, _oneAgent, url);
	}

	public bool OneAgentAllowedByRobots(string robotsTxt, string userAgent, string url)
	{
		// GetByteCount gives the exact size, so unlike the URL buffer no spare slot is needed.
		var maxBytes = System.Text.Encoding.UTF8.GetByteCount(robotsTxt);
		byte[]? rented = null;
		var bytes = maxBytes <= RobotsTxtParser.StackBufferSize
			? stackalloc byte[maxBytes]
			: rented = ArrayPool<byte>.Shared.Rent(maxBytes);
		try
		{
			var byteCount = System.Text.Encoding.UTF8.GetBytes(robotsTxt.AsSpan(), bytes);
			return OneAgentAllowedByRobots(bytes[..byteCount], userAgent, url);
		}
		finally
		{
			if (rented is not null)
			{
				ArrayPool<byte>.Shared.Return(rented);
			}
		}
	}

	public bool Disallow()
	{
		return _disallowResult;
	}

	public bool DisallowIgnoreGlobal()
	{
		return _disallowIgnoreGlobalResult;
	}

	public bool EverSeenSpecificAgent()
	{
		return _everSeenSpecificAgent;
	}

	public int MatchingLine()
	{
		// Uses the specific matches once any user-agent line named one of our agents, else the
		// global ones; on equal priority the allow match's line is returned.
		return _everSeenSpecificAgent
			? Match.HigherPriorityMatch(_disallow.Specific, _allow.Specific).Line
			: Match.HigherPriorityMatch(_disallow.Global, _allow.Global).Line;
	}

	private bool SeenAnyAgent()
	{
		return _seenGlobalAgent || _seenSpecificAgent;
	}

	public void HandleRobotsStart()
	{
		// Both matches go back to priority -1, so results from an earlier URL or body cannot carry
		// into this parse.
		_allow.Clear();
		_disallow.Clear();
		_seenGlobalAgent = false;
		_seenSpecificAgent = false;
		_everSeenSpecificAgent = false;
		_seenSeparator = false;
	}

	public void HandleRobotsEnd()
	{
		_disallowResult = DisallowPriority();
		_disallowIgnoreGlobalResult = DisallowIgnoreGlobalPriority();
	}

	//
	// Any character that isn't a letter, hyphen or underscore is a valid separator for user-agent.
	//
	// https://datatracker.ietf.org/doc/html/draft-koster-rep-06#section-2.2.1
	//
	private static ReadOnlySpan<char> ExtractUserAgent(ReadOnlySpan<char> userAgent)
	{
		var end = 0;
		while (end < userAgent.Length &&
		       (char.IsAsciiLetter(userAgent[end]) || userAgent[end] is '-' or '_'))
		{
			end++;
		}

		return userAgent[..end];
	}

	public void HandleUserAgent(int lineNum, ReadOnlySpan<byte> value)
	{
		// Consecutive user-agent lines share one group; only a user-agent line after a rule line
		// resets the flags.
		if (_seenSeparator)
		{
			_seenSpecificAgent = _seenGlobalAgent = _seenSeparator = false;
		}

		// Google-specific optimization: a '*' followed by space and more
		// characters. This is not in the original specification.
		if (value.Length >= 1 && value[0] == '*' &&
		    (value.Length == 1 || RobotsTxtParser.IsAsciiWhitespace(value[1])))
		{
			// "*" alone or followed by whitespace is global; "*bot" is not and falls through to
			// the specific comparison.
			_seenGlobalAgent = true;
			return;
		}

		// If the line is <field>:<value>, and the leading user-agent characters
		// of <value> match one of our user agents, then it applies to us.
		// Anything after them, such as a version number, is ignored.
		var userAgentField = ExtractUserAgentBytes(value);
		if (_userAgents is not null)
		{
			for (var i = 0; i < _userAgents.Count; i++)
			{
				if (EqualsIgnoreCase(userAgentField, _userAgents[i]))
				{
					_seenSpecificAgent = _everSeenSpecificAgent = true;
					return;
				}
			}
		}
	}

	internal static ReadOnlySpan<byte> ExtractUserAgentBytes(ReadOnlySpan<byte> value)
	{
		var end = 0;
		while (end < value.Length)
		{
			var c = value[end];
			if (!((c is >= (byte)'a' and <= (byte)'z') ||
			      (c is >= (byte)'A' and <= (byte)'Z') ||
			      c is (byte)'-' or (byte)'_'))
			{
				break;
			}

			end++;
		}

		return value[..end];
	}

	private static bool EqualsIgnoreCase(ReadOnlySpan<byte> a, string b)
	{
		return System.Text.Ascii.EqualsIgnoreCase(a, b.AsSpan());
	}

	public void HandleAllow(int lineNum, ReadOnlySpan<byte> value)
	{
		if (!SeenAnyAgent())
		{
			return;
		}

		// Rule lines before any user-agent were dropped above; this one closes the user-agent list
		// of the current group.
		_seenSeparator = true;
		var priority =
			_seenSpecificAgent ? _allow.Specific.Priority : _allow.Global.Priority;
		// Priority is the rule's byte length, so a rule no longer than the best match so far
		// cannot win, and ties keep the earlier line.
		if (priority >= value.Length)
		{
			return;
		}

		// An empty value matches every path and records priority 0, which DisallowPriority treats
		// as no rule.
		var s = Matches(_pathBuffer.AsSpan(0, _pathLength), value) ? value.Length : -1;
		if (s >= 0)
		{
			if (_seenSpecificAgent)
			{
				if (_allow.Specific.Priority < s)
				{
					_allow.Specific = new Match(s, lineNum);
				}
			}
			else
			{
				if (_allow.Global.Priority < s)
				{
					_allow.Global = new Match(s, lineNum);
				}
			}
		}
		else
		{
			var lastSlash = value.LastIndexOf((byte)'/');
			// An allow for "/dir/index.html" that misses is retried as "/dir/$", allowing exactly
			// "/dir/" with priority 6; the rewritten value ends in "/$", so the recursion goes
			// only one level.
			if (lastSlash >= 0 && value[lastSlash..].StartsWith("/index.htm"u8))
			{
				var suffix = lastSlash + 1;
				byte[]? rented = null;
				// Rewrites up to 256 bytes use the stack, larger ones rent; the slice below trims
				// either to suffix + 1 bytes.
				Span<byte> temp = suffix + 1 <= 256
					? stackalloc byte[256]
					: rented = ArrayPool<byte>.Shared.Rent(suffix + 1);
				temp = temp[..(suffix + 1)];
				try
				{
					value[..suffix].CopyTo(temp);
					temp[suffix] = (byte)'$';
					HandleAllow(lineNum, temp);
				}
				finally
				{
					if (rented is not null)
					{
						ArrayPool<byte>.Shared.Return(rented);
					}
				}
			}
		}
	}

	/// <summary>
	/// Follows HandleAllow's group and priority rules, without the index.htm retry.
	/// </summary>
	public void HandleDisallow(int lineNum, ReadOnlySpan<byte> value)
	{
		if (!SeenAnyAgent())
		{
			return;
		}

		_seenSeparator = true;
		var priority =
			_seenSpecificAgent
				? _disallow.Specific.Priority
				: _disallow.Global.Priority;
		if (priority >= value.Length)
		{
			return;
		}

		var s = Matches(_pathBuffer.AsSpan(0, _pathLength), value) ? value.Length : -1;
		if (s >= 0)
		{
			if (_seenSpecificAgent)
			{
				if (_disallow.Specific.Priority < s)
				{
					_disallow.Specific = new Match(s, lineNum);
				}
			}
			else
			{
				if (_disallow.Global.Priority < s)
				{
					_disallow.Global = new Match(s, lineNum);
				}
			}
		}
	}

	public void HandleSitemap(int lineNum, ReadOnlySpan<byte> value)
	{
	}

	public void HandleUnknownAction(int lineNum, ReadOnlySpan<byte> action,
		ReadOnlySpan<byte> value)
	{
	}

	public void ReportLineMetadata(int lineNum, in LineMetadata metadata)
	{
	}

	/// <summary>
	/// Calls made through the interface land on the public method.
	/// </summary>
	void IRobotsParseHandler.ReportLineMetadata(int lineNum, in LineMetadata metadata)
	{
		ReportLineMetadata(lineNum, in metadata);
	}

	private bool DisallowPriority()
	{
		// Specific rules decide whenever one matched with non-zero length; the longer pattern wins
		// and a tie allows, e.g. on "/a/b/c" disallow "/a" (2) against allow "/a/b" (4) gives
		// allowed.
		if (_allow.Specific.Priority > 0 || _disallow.Specific.Priority > 0)
		{
			return _disallow.Specific.Priority > _allow.Specific.Priority;
		}

		// Global rules are not consulted once any group named our agent, even if none of its rules
		// matched this path.
		if (_everSeenSpecificAgent)
		{
			// Matching group for user-agent but either without disallow or empty one,
			// i.e. priority == 0.
			return false;
		}

		if (_disallow.Global.Priority > 0 || _allow.Global.Priority > 0)
		{
			return _disallow.Global.Priority > _allow.Global.Priority;
		}

		return false;
	}

	private bool DisallowIgnoreGlobalPriority()
	{
		// The same decision as the first step of DisallowPriority, with global rules never
		// consulted.
		if (_allow.Specific.Priority > 0 || _disallow.Specific.Priority > 0)
		{
			return _disallow.Specific.Priority > _allow.Specific.Priority;
		}

		// Non-matching group.
		return false;
	}

	public static bool Matches(ReadOnlySpan<byte> path, ReadOnlySpan<byte> pattern)
	{
		//
		// Segment the pattern on '*'.  Each additional '*' multiplies pattern length, so
		// the recursive version goes quadratic on adversarial input. Better to divide and
		// conquer, using IndexOf and EndsWith internally instead of recursion.
		//
		var star = pattern.IndexOf((byte)'*');
		if (star < 0)
		{
			// Without '*', a trailing '$' requires the whole path to equal the rest of the
			// pattern; otherwise the pattern is a prefix, so "/a" matches "/abc".
			if (pattern.Length > 0 && pattern[^1] == '$')
			{
				return path.SequenceEqual(pattern[..^1]);
			}

			return path.StartsWith(pattern);
		}

		return MatchesWildcard(path, pattern, star);
	}

	internal static bool MatchesWildcard(ReadOnlySpan<byte> path, ReadOnlySpan<byte> pattern,
		int star)
	{
		// The literal text before the first '*' must prefix the path, and is then dropped from
		// both.
		if (!path.StartsWith(pattern[..star]))
		{
			return false;
		}

		path = path[star..];
		pattern = pattern[(star + 1)..];
		while (true)
		{
			star = pattern.IndexOf((byte)'*');
			if (star < 0)
			{
				// The last segment must end the path when followed by '$', else it need only occur
				// in what remains.
				if (pattern.Length > 0 && pattern[^1] == '$')
				{
					return path.EndsWith(pattern[..^1]);
				}

				return path.IndexOf(pattern) >= 0;
			}

			var segment = pattern[..star];
			var index = path.IndexOf(segment);
			if (index < 0)
			{
				return false;
			}

			path = path[(index + segment.Length)..];
			pattern = pattern[(star + 1)..];
		}
	}

	private readonly struct Match(int priority, int line)
	{
		/// <summary>
		/// -1 means no match, so even an empty rule of length 0 beats it.
		/// </summary>
		private const int NoMatchPriority = -1;

		public Match() : this(NoMatchPriority, 0)
		{
		}

		public int Priority { get; } = priority;
		public int Line { get; } = line;

		public static Match HigherPriorityMatch(Match a, Match b)
		{
			// Ties return b, which MatchingLine passes as the allow match.
			return a.Priority > b.Priority ? a : b;
		}
	}

	/// <summary>
	/// A mutable struct kept in fields, so assignments such as _allow.Specific update it in place.
	/// </summary>
	private struct MatchHierarchy
	{
		public Match Global;
		public Match Specific;

		public void Clear()
		{
			// new Match() runs the parameterless constructor, giving priority -1 rather than the 0
			// of a default struct.
			Global = new Match();
			Specific = new Match();
		}
	}
}
