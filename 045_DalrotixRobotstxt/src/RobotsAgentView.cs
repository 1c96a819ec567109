/*
 * Answers allow-or-block questions for one user-agent's rules, held as Entry records that point
 * into a shared UTF-8 byte arena. Each public check turns its input (string URL, UTF-8 URL or
 * escaped path) into a UTF-8 path starting with '/', using stack or pooled buffers, and passes it
 * to QueryPath. QueryPath scans disallow rules first, then allow rules only down to the disallow
 * match length, so the longest match wins and allow wins ties. Rule lists are kept longest first
 * so scans can stop early, and optional prefix indexes narrow which rules are tried.
 */
using System.Buffers;
using System.Text;

namespace Dalrotix.Robotstxt;

/// <summary>
/// A matcher specialized to one selected user-agent.
/// </summary>
/// <remarks>Rules, metadata, and pattern plans live in compact arrays; the original source is not retained.</remarks>
public sealed class RobotsAgentView
{
    /// <summary>
    /// <para>
    /// Indicates whether the selected user-agent has its own group (as opposed to falling back to
    /// the <c>*</c> group or having no rules at all).
    /// </para>
    /// <para>
    /// Use this to detect robots.txt opt-outs and custom crawl policies. Examples:
    /// <list type="bullet">
    /// <item><description>
    ///   <c>User-agent: MyBot</c> / <c>Disallow: /</c> → <c>true</c> (explicit opt-out), <c>Allowed("/page")</c> returns <c>false</c>
    /// </description></item>
    /// <item><description>
    ///   <c>User-agent: MyBot</c> / <c>Allow: /api/</c> → <c>true</c>, <c>Allowed("/api/data")</c> returns <c>true</c>,
    ///   <c>Allowed("/other")</c> returns <c>false</c> (custom allowlist)
    /// </description></item>
    /// <item><description>
    ///   <c>User-agent: *</c> / <c>Disallow: /admin/</c> → <c>false</c> (generic rules only, no specific opt-out)
    /// </description></item>
    /// <item><description>
    ///   No robots.txt → <c>false</c> (all traffic allowed by default)
    /// </description></item>
    /// <item><description>
    ///   <c>User-agent: MyBot</c> / (empty body) → <c>true</c> (group exists but has no rules)
    /// </description></item>
    /// </list>
    /// </para>
    /// </summary>
    public bool HasSpecificGroup => _everSeenSpecificAgent;

    /// <summary>
    /// Checks whether a URL is allowed by this selected user-agent's rules.
    /// </summary>
    public bool Allowed(string url)
    {
        int length = url.Length;
        // The flag short-circuits views with no non-empty disallow rule, so no buffer is built.
        // The query uses verdictOnly, which returns as soon as no disallow rule matches.
        return !_hasBlockingRules || Query(url, length, verdictOnly: true).Allowed;
    }

    /// <summary>
    /// Explains whether a URL is allowed and returns the effective disallow rule when blocked.
    /// </summary>
    /// <param name="url">The URL to evaluate.</param>
    /// <param name="disallowRule">
    /// Receives the raw robots.txt rule string that triggered the disallow, or <see langword="null"/> if allowed.
    /// <para>
    /// Examples: For URL <c>/private/secret.html</c> with rule <c>Disallow: /private/</c>, returns <c>"/private/"</c>.
    /// For URL <c>/api/public/data</c> with rules <c>Disallow: /api/</c> and <c>Allow: /api/public/</c>,
    /// returns <c>null</c> because the Allow rule takes precedence.
    /// </para>
    /// </param>
    /// <returns><see langword="true"/> if the URL is allowed; otherwise <see langword="false"/>.</returns>
    public bool Allowed(string url, out string? disallowRule)
    {
        int length = url.Length;
        if (!_hasBlockingRules)
        {
            disallowRule = null;
            return true;
        }

        // Explain still gets the true blocking line under verdictOnly, because the early return in
        // QueryPath only happens when the URL is allowed.
        return Explain(Query(url, length, verdictOnly: true), out disallowRule);
    }

    /// <summary>
    /// Checks a UTF-8 encoded URL without allocating a managed string.
    /// </summary>
    public bool Allowed(ReadOnlySpan<byte> urlUtf8) => !_hasBlockingRules || QueryUtf8(urlUtf8, verdictOnly: true).Allowed;

    /// <summary>
    /// Checks an already-escaped path and query string that starts with <c>/</c>.
    /// </summary>
    public bool AllowedPath(string escapedPathAndQuery)
    {
        ArgumentNullException.ThrowIfNull(escapedPathAndQuery);
        return AllowedPath(escapedPathAndQuery.AsSpan());
    }

    /// <summary>
    /// Checks an already-escaped path and query string that starts with <c>/</c>.
    /// </summary>
    public bool AllowedPath(ReadOnlySpan<char> escapedPathAndQuery)
    {
        // Precondition: the path must be non-empty and start with '/'. A relative or empty path
        // throws ArgumentException instead of being evaluated.
        if (escapedPathAndQuery.IsEmpty || escapedPathAndQuery[0] != '/') throw new ArgumentException("The escaped path and query must start with '/'.", nameof(escapedPathAndQuery));
        return !_hasBlockingRules || AllowedPathCore(escapedPathAndQuery).Allowed;
    }

    /// <summary>
    /// Explains whether an already-escaped absolute path and query string is allowed.
    /// </summary>
    public bool AllowedPath(string escapedPathAndQuery, out string? disallowRule)
    {
        ArgumentNullException.ThrowIfNull(escapedPathAndQuery);
        if (escapedPathAndQuery.Length == 0 || escapedPathAndQuery[0] != '/') throw new ArgumentException("The escaped path and query must start with '/'.", nameof(escapedPathAndQuery));
        if (!_hasBlockingRules)
        {
            disallowRule = null;
            return true;
        }

        return Explain(AllowedPathCore(escapedPathAndQuery.AsSpan()), out disallowRule);
    }

    /// <summary>
    /// Used only after a query. When the result is blocked, the winning rule came from the disallow
    /// list, so a linear scan for the entry with the same line finds its pattern bytes. Those bytes
    /// are decoded back to text. An allowed result leaves disallowRule null.
    /// </summary>
    private bool Explain(ParsedRobots.QueryResult result, out string? disallowRule)
    {
        disallowRule = null;
        if (result.Allowed) return true;

        foreach (Entry entry in _disallow)
        {
            if (entry.Line != result.MatchingLine) continue;

            disallowRule = Encoding.UTF8.GetString(_arena.AsSpan(entry.Offset, entry.Length));
            break;
        }

        return false;
    }

    /// <summary>
    /// Checks a UTF-8 encoded already-escaped absolute path and query string.
    /// </summary>
    public bool AllowedPath(ReadOnlySpan<byte> escapedPathAndQuery)
    {
        if (escapedPathAndQuery.IsEmpty || escapedPathAndQuery[0] != (byte)'/') throw new ArgumentException("The escaped path and query must start with '/'.", nameof(escapedPathAndQuery));
        return !_hasBlockingRules || QueryPath(escapedPathAndQuery, verdictOnly: true).Allowed;
    }

    private ParsedRobots.QueryResult AllowedPathCore(ReadOnlySpan<char> escapedPathAndQuery)
    {
        // GetMaxByteCount is a worst-case size, so only the first written bytes are passed on. A
        // rented array may also be longer than requested.
        int byteCount = Encoding.UTF8.GetMaxByteCount(escapedPathAndQuery.Length);
        byte[]? rented = null;
        // Small paths use stack memory and larger ones rent from the shared pool. The finally
        // block returns only a rented array.
        Span<byte> buffer = byteCount <= RobotsTxtParser.StackBufferSize ? stackalloc byte[byteCount] : rented = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            int written = Encoding.UTF8.GetBytes(escapedPathAndQuery, buffer);
            return QueryPath(buffer[..written], verdictOnly: true);
        }
        finally
        {
            if (rented is not null) ArrayPool<byte>.Shared.Return(rented);
        }
    }

    internal ParsedRobots.QueryResult Query(string url) => Query(url, url.Length, verdictOnly: false);

    private ParsedRobots.QueryResult Query(string url, int length, bool verdictOnly)
    {
        // The extra byte leaves buffer[0] free ahead of the encoded URL, and GetPathFromBuffer
        // receives the whole buffer. checked makes the +1 throw on overflow instead of wrapping to
        // a small size.
        int byteCount = checked(Encoding.UTF8.GetMaxByteCount(length) + 1);
        byte[]? rented = null;
        Span<byte> buffer = byteCount <= RobotsTxtParser.StackBufferSize ? stackalloc byte[byteCount] : rented = ArrayPool<byte>.Shared.Rent(byteCount);
        try
        {
            int written = Encoding.UTF8.GetBytes(url.AsSpan(), buffer[1..]);
            ReadOnlySpan<byte> path = RobotsTxtParser.GetPathFromBuffer(buffer, written);
            return QueryPath(path, verdictOnly);
        }
        finally
        {
            if (rented is not null) ArrayPool<byte>.Shared.Return(rented);
        }
    }

    internal ParsedRobots.QueryResult QueryUtf8(ReadOnlySpan<byte> urlUtf8) => QueryUtf8(urlUtf8, verdictOnly: false);

    private ParsedRobots.QueryResult QueryUtf8(ReadOnlySpan<byte> urlUtf8, bool verdictOnly)
    {
        // GetPathParamsQuery extracts the path, params and query from the raw UTF-8 URL. It also
        // reports whether that span lacks the leading '/' that rule patterns assume.
        ReadOnlySpan<byte> decoded = RobotsTxtParser.GetPathParamsQuery(urlUtf8, out bool needsLeadingSlash);
        return needsLeadingSlash ? QueryWithLeadingSlash(decoded, verdictOnly) : QueryPath(decoded, verdictOnly);
    }

    private ParsedRobots.QueryResult QueryWithLeadingSlash(ReadOnlySpan<byte> path, bool verdictOnly)
    {
        // The path is copied behind a '/' byte, so "page?x=1" is queried as "/page?x=1". checked
        // guards the +1 on a maximal-length span.
        int withSlashLength = checked(path.Length + 1);
        byte[]? rented = null;
        Span<byte> buffer = withSlashLength <= RobotsTxtParser.StackBufferSize ? stackalloc byte[withSlashLength] : rented = ArrayPool<byte>.Shared.Rent(withSlashLength);
        try
        {
            buffer[0] = (byte)'/';
            path.CopyTo(buffer[1..]);
            return QueryPath(buffer[..withSlashLength], verdictOnly);
        }
        finally
        {
            if (rented is not null) ArrayPool<byte>.Shared.Return(rented);
        }
    }

    private ParsedRobots.QueryResult QueryPath(ReadOnlySpan<byte> path, bool verdictOnly)
    {
        // Priority is the matched rule's byte length, or -1 when nothing matches. Example:
        // Disallow "/a/" and Allow "/a/b" on "/a/b/c" give 3 and 4, and the result is allowed.
        BestMatch disallow = _indexes is null ? Evaluate(_disallow, path) : EvaluateIndexed(_disallow, _indexes.Disallow, path);
        // With no positive-length disallow match, the URL is allowed whatever the allow rules say.
        // Skipping them here only loses the matching line, which verdict-only callers ignore.
        if (verdictOnly && disallow.Priority <= 0) return new ParsedRobots.QueryResult(true, 0, _everSeenSpecificAgent, false);
        // Passing the disallow priority as the floor stops the allow scan once its rules are
        // shorter. Equal-length allow rules are still tried, so Allow "/x" and Disallow "/x"
        // resolve to allowed.
        BestMatch allow = _indexes is null ? Evaluate(_allow, path, disallow.Priority) : EvaluateIndexed(_allow, _indexes.Allow, path, disallow.Priority);
        bool match = disallow.Priority > 0 && disallow.Priority > allow.Priority;
        // On a tie, or when neither list matched, the allow line is reported. That line is 0 when
        // nothing matched.
        int line = disallow.Priority > allow.Priority ? disallow.Line : allow.Line;
        // The last flag is set only when the path is blocked and this agent had its own group.
        return new(!match, line, _everSeenSpecificAgent, match && _everSeenSpecificAgent);
    }

    /// <summary>
    /// Star holds the first '*' index for Wildcard, the index into the wildcard plan list for
    /// CompiledWildcard, and -1 for both literal kinds.
    /// </summary>
    internal readonly struct Entry(int offset, int length, int star, int line, PatternKind kind)
    {
        public int Offset { get; } = offset;
        public int Length { get; } = length;
        public int Star { get; } = star;
        public int Line { get; } = line;
        public PatternKind Kind { get; } = kind;

        /// <summary>
        /// "/a$" becomes LiteralAnchored and "/a*b$" (one star) becomes Wildcard with Star 2.
        /// "/a*b*c" has stars at 2 and 4, so a plan is appended to the list and Star records its
        /// position there.
        /// </summary>
        public static Entry Classify(ReadOnlySpan<byte> arena, int offset, int length, int line, List<WildcardPlan> wildcards)
        {
            ReadOnlySpan<byte> pattern = arena.Slice(offset, length);
            int star = pattern.IndexOf((byte)'*');
            if (star < 0)
            {
                return pattern.Length > 0 && pattern[^1] == (byte)'$'
                    ? new(offset, length, -1, line, PatternKind.LiteralAnchored)
                    : new(offset, length, -1, line, PatternKind.Literal);
            }

            int lastStar = pattern.LastIndexOf((byte)'*');
            if (lastStar > star)
            {
                int plan = wildcards.Count;
                wildcards.Add(WildcardPlan.Build(pattern, star, lastStar));
                return new(offset, length, plan, line, PatternKind.CompiledWildcard);
            }

            return new(offset, length, star, line, PatternKind.Wildcard);
        }
    }

    internal readonly record struct Segment(int Offset, int Length);

    internal readonly record struct WildcardPlan(
        int FirstStar,
        int LastStar,
        Segment[] Segments,
        int MinimumLength,
        bool Anchored)
    {
        /// <summary>
        /// Example "/a*bc*d$": firstStar 2 and lastStar 5, so MinimumLength is 2 (the prefix "/a")
        /// plus 1 (the suffix "d") plus 2 (the segment "bc"), which is 5. Without '$', end is the
        /// pattern length, so text after the last star becomes an ordinary segment.
        /// </summary>
        public static WildcardPlan Build(ReadOnlySpan<byte> pattern, int firstStar, int lastStar)
        {
            bool anchored = pattern[^1] == (byte)'$';
            int end = anchored ? lastStar : pattern.Length;
            // pattern.Length - lastStar - 2 counts the bytes between the last star and the closing
            // '$'.
            int minimumLength = firstStar + (anchored ? pattern.Length - lastStar - 2 : 0);

            using PooledList<Segment> segments = new();
            for (int cursor = firstStar + 1; cursor < end;)
            {
                int next = cursor;
                while (next < end && pattern[next] != (byte)'*') next++;
                // Consecutive stars produce empty gaps. These are skipped, so "**" adds no
                // segment.
                if (next > cursor)
                {
                    segments.Add(new(cursor, next - cursor));
                    minimumLength += next - cursor;
                }
                cursor = next + 1;
            }

            // Segment offsets are relative to the pattern slice, not the arena, so a plan stays
            // valid when Compact moves the pattern bytes.
            return new(firstStar, lastStar, segments.AsSpan().ToArray(), minimumLength, anchored);
        }

        public bool Matches(ReadOnlySpan<byte> path, ReadOnlySpan<byte> pattern)
        {
            // Paths shorter than every literal part combined are rejected before any searching, as
            // are paths that do not begin with the text before the first star.
            if (path.Length < MinimumLength || !path.StartsWith(pattern[..FirstStar])) return false;

            path = path[FirstStar..];
            if (Anchored)
            {
                ReadOnlySpan<byte> suffix = pattern[(LastStar + 1)..^1];
                if (!path.EndsWith(suffix)) return false;
                // The anchored suffix is removed first so middle segments cannot be found inside
                // it. Example: "/aXbcYd" leaves "XbcY", "bc" is found at 1, and the match
                // succeeds.
                path = path[..^suffix.Length];
            }

            Span<Segment> remaining = Segments.AsSpan();
            for (int i = 0; i < remaining.Length; i++)
            {
                Segment segment = remaining[i];
                // Taking the leftmost occurrence of each segment and continuing after it keeps the
                // most room for later segments. This makes a greedy in-order search enough.
                int index = path.IndexOf(pattern.Slice(segment.Offset, segment.Length));
                if (index < 0) return false;
                path = path[(index + segment.Length)..];
            }

            return true;
        }
    }

    internal enum PatternKind : byte
    {
        Literal,
        LiteralAnchored,
        Wildcard,
        CompiledWildcard
    }

    /// <summary>
    /// Priority is the length of the matched rule, or -1 when none matched. Line identifies that
    /// rule.
    /// </summary>
    private readonly struct BestMatch(int priority, int line)
    {
        public int Priority { get; } = priority;
        public int Line { get; } = line;
    }

    private sealed record PrefixIndexes(RulePrefixIndex? Allow, RulePrefixIndex? Disallow)
    {
        public static PrefixIndexes? Create(byte[] arena, Entry[] allow, Entry[] disallow, WildcardPlan[] wildcards)
        {
            RulePrefixIndex? allowIndex = RulePrefixIndex.Create(arena, allow, wildcards);
            RulePrefixIndex? disallowIndex = RulePrefixIndex.Create(arena, disallow, wildcards);
            // When neither list yields an index, this returns null and queries fall back to the
            // linear Evaluate scan.
            return allowIndex is not null || disallowIndex is not null ? new(allowIndex, disallowIndex) : null;
        }
    }

    // Longest rule first, with original order as the deterministic tie-breaker.
    private static Entry[] SortForEarlyExit(ReadOnlySpan<Entry> entries)
    {
        // The input is copied before sorting. Array.Sort is not stable, so the Line comparison is
        // what fixes the order of equal-length rules.
        Entry[] copy = entries.ToArray();
        if (copy.Length < 2) return copy;

        Array.Sort(copy, (left, right) =>
        {
            int byLength = right.Length.CompareTo(left.Length);
            return byLength != 0 ? byLength : left.Line.CompareTo(right.Line);
        });
        return copy;
    }

    public RobotsAgentView Compact()
    {
        // The sum of all entry lengths is the size a packed arena would need. If that is not
        // smaller than the current arena, the view is returned unchanged; this also covers empty
        // views.
        long wasted = 0;
        foreach (Entry entry in _allow) wasted += entry.Length;
        foreach (Entry entry in _disallow) wasted += entry.Length;
        if (wasted >= _arena.Length) return this;

        byte[] arena = new byte[(int)wasted];
        int used = 0;
        Entry[] allow = CompactEntries(_allow, _arena, arena, ref used);
        Entry[] disallow = CompactEntries(_disallow, _arena, arena, ref used);
        // Existing wildcard plans and indexes are reused instead of rebuilt.
        return new(arena, allow, disallow, _wildcards, _everSeenSpecificAgent, _indexes);
    }

    private static Entry[] CompactEntries(Entry[] entries, ReadOnlySpan<byte> source, Span<byte> destination, ref int used)
    {
        // Entries are copied in their existing longest-first order, each rebased to the next free
        // offset. The sort order, and the flag the constructor derives from it, therefore survive
        // compaction.
        if (entries.Length == 0) return [];

        Entry[] result = new Entry[entries.Length];
        for (int i = 0; i < entries.Length; i++)
        {
            ref readonly Entry entry = ref entries[i];
            source.Slice(entry.Offset, entry.Length).CopyTo(destination.Slice(used));
            result[i] = new(used, entry.Length, entry.Star, entry.Line, entry.Kind);
            used += entry.Length;
        }

        return result;
    }

    private RobotsAgentView(byte[] arena, Entry[] allow, Entry[] disallow, WildcardPlan[] wildcards,
        bool everSeenSpecificAgent, PrefixIndexes? indexes = null)
    {
        // A view with no rules keeps no arena bytes.
        _arena = allow.Length == 0 && disallow.Length == 0 ? [] : arena;
        _allow = allow;
        _disallow = disallow;
        _wildcards = wildcards;
        _indexes = indexes ?? PrefixIndexes.Create(arena, allow, disallow, wildcards);
        _everSeenSpecificAgent = everSeenSpecificAgent;
        // Because disallow is sorted longest first, a non-empty first entry means at least one
        // disallow rule can block. Empty disallow rules match with priority 0 and never block.
        _hasBlockingRules = disallow.Length != 0 && disallow[0].Length > 0;
    }

    internal RobotsAgentView(byte[] arena, ReadOnlySpan<Entry> allow, ReadOnlySpan<Entry> disallow,
        ReadOnlySpan<WildcardPlan> wildcards, bool everSeenSpecificAgent)
        : this(arena, SortForEarlyExit(allow), SortForEarlyExit(disallow), wildcards.ToArray(),
            everSeenSpecificAgent, indexes: null)
    {
    }

    private readonly Entry[] _allow;
    private readonly Entry[] _disallow;
    private readonly WildcardPlan[] _wildcards;
    private readonly PrefixIndexes? _indexes;
    private readonly byte[] _arena;
    private readonly bool _everSeenSpecificAgent;
    private readonly bool _hasBlockingRules;

    // Precedence is n (allow) <= m (disallow): allow wins ties.
    // Disallow is evaluated first; allow only needs to beat the disallow priority.
    private BestMatch Evaluate(Entry[] entries, ReadOnlySpan<byte> path, int minimumPriority = -1)
    {
        Span<byte> arena = _arena.AsSpan();
        for (int i = 0; i < entries.Length; i++)
        {
            ref readonly Entry entry = ref entries[i];
            // Entries are sorted longest first, so the first match is the highest priority. Once
            // entries are shorter than the floor, no later one can win.
            if (entry.Length < minimumPriority) break;
            bool match = entry.Kind switch
            {
                PatternKind.Literal => path.StartsWith(arena.Slice(entry.Offset, entry.Length)),
                PatternKind.LiteralAnchored => path.SequenceEqual(arena.Slice(entry.Offset, entry.Length - 1)),
                PatternKind.CompiledWildcard => _wildcards[entry.Star].Matches(path, arena.Slice(entry.Offset, entry.Length)),
                _ => RobotsMatcher.MatchesWildcard(path, arena.Slice(entry.Offset, entry.Length), entry.Star)
            };
            if (match) return new(entry.Length, entry.Line);
        }
        return new(-1, 0);
    }

    private BestMatch EvaluateIndexed(Entry[] entries, RulePrefixIndex? index, ReadOnlySpan<byte> path,
        int minimumPriority = -1)
    {
        // Without an index for this list, every rule is scanned in order.
        if (index is null) return Evaluate(entries, path, minimumPriority);

        ReadOnlySpan<int> fallback = index.Fallback, exactPositions, wordPositions, swap;
        // The code compares heads, so it treats the first position of each candidate list as that
        // list's longest rule.
        exactPositions = index.Candidates(path, out wordPositions);
        if (!wordPositions.IsEmpty)
        {
            // These swaps move the list with the longest head into fallback. Only when fallback or
            // exactPositions is empty can wordPositions be left non-empty.
            if (fallback.IsEmpty || entries[wordPositions[0]].Length > entries[fallback[0]].Length)
            {
                swap = fallback;
                fallback = wordPositions;
                wordPositions = swap;
            }
            if (!wordPositions.IsEmpty && (exactPositions.IsEmpty || entries[wordPositions[0]].Length > entries[exactPositions[0]].Length))
            {
                swap = exactPositions;
                exactPositions = wordPositions;
                wordPositions = swap;
            }
        }
        if (fallback.IsEmpty) return EvaluatePositions(entries, exactPositions, path, minimumPriority);
        if (exactPositions.IsEmpty) return EvaluatePositions(entries, fallback, path, minimumPriority);
        // Evaluating the list with the longer head first raises the floor, so the other lists can
        // stop early. Example: a length-10 match in fallback makes every shorter candidate break
        // immediately.
        if (entries[exactPositions[0]].Length > entries[fallback[0]].Length)
        {
            swap = fallback;
            fallback = exactPositions;
            exactPositions = swap;
        }

        BestMatch best = EvaluatePositions(entries, fallback, path, minimumPriority);
        BestMatch candidate = EvaluatePositions(entries, exactPositions, path, Math.Max(minimumPriority, best.Priority));
        // Lists are merged by higher priority, and equal priorities go to the lower line. This
        // matches the tie order SortForEarlyExit uses for the full lists.
        if (candidate.Priority > best.Priority || (candidate.Priority == best.Priority && candidate.Line < best.Line)) best = candidate;
        if (wordPositions.IsEmpty) return best;

        candidate = EvaluatePositions(entries, wordPositions, path, Math.Max(minimumPriority, best.Priority));
        return candidate.Priority > best.Priority || (candidate.Priority == best.Priority && candidate.Line < best.Line)
            ? candidate : best;
    }

    private BestMatch EvaluatePositions(Entry[] entries, ReadOnlySpan<int> positions, ReadOnlySpan<byte> path,
        int minimumPriority)
    {
        Span<byte> arena = _arena.AsSpan();
        // This is the same early-exit scan as Evaluate, but it visits only the given positions. It
        // relies on them being in longest-first order for the break to hold.
        foreach (int index in positions)
        {
            ref readonly Entry entry = ref entries[index];
            if (entry.Length < minimumPriority) break;
            bool match = entry.Kind switch
            {
                PatternKind.Literal => path.StartsWith(arena.Slice(entry.Offset, entry.Length)),
                PatternKind.LiteralAnchored => path.SequenceEqual(arena.Slice(entry.Offset, entry.Length - 1)),
                PatternKind.CompiledWildcard => _wildcards[entry.Star].Matches(path, arena.Slice(entry.Offset, entry.Length)),
                _ => RobotsMatcher.MatchesWildcard(path, arena.Slice(entry.Offset, entry.Length), entry.Star)
            };
            if (match) return new(entry.Length, entry.Line);
        }
        return new(-1, 0);
    }
}
