namespace Dalrotix.Robotstxt;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A robots.txt snapshot parsed once. Parsing copies the match bytes into a contiguous arena, so the
/// source buffer can be reused or disposed once construction returns. Queries allocate nothing.
/// Honours the express directive set - user-agent, allow and disallow grouping - plus sitemap lines;
/// crawl-delay, request-rate, clean-param, host and noindex are not exposed.
/// </summary>
public sealed partial class ParsedRobots
{
    private readonly Directive[] _directives;
    private readonly byte[] _arena;

    // Sitemap lines live in the arena too, but are decoded lazily: crawlers that never read Sitemaps
    // pay no per-line allocations for them.
    private readonly ArenaRange[] _sitemapRanges;
    private string[]? _sitemaps;

    /// <summary>The default body cap, matching Google's <c>kMaxRobotsTxtLength</c> (500 * 1024 bytes).</summary>
    public const int DefaultMaxBytes = 500 * 1024;

    /// <summary>The initial rent for a stream whose length is unknown.</summary>
    private const int InitialStreamRent = 4096;

    /// <summary>Sitemap declarations in order. Decoded on first access and cached.</summary>
    public IReadOnlyList<string> Sitemaps => Volatile.Read(ref _sitemaps) ?? DecodeSitemaps();

    /// <summary>
    /// Decode and cache the Sitemap values. Only reachable before the cache is published, as
    /// <see cref="Sitemaps" /> checks the field first, so no torn read.
    /// </summary>
    private string[] DecodeSitemaps()
    {
        var decoded = new string[_sitemapRanges.Length];

        for (var i = 0; i < decoded.Length; i++)
        {
            var range = _sitemapRanges[i];
            decoded[i] = System.Text.Encoding.UTF8.GetString(_arena, range.Offset, range.Length);
        }

        // First decode wins if decodes ever raced; every result is identical anyway.
        return Interlocked.CompareExchange(ref _sitemaps, decoded, null) ?? decoded;
    }

    /// <summary>
    /// Parses a robots.txt body, copied into a ParsedRobots snapshot.
    /// </summary>
    /// <param name="robotsBody">The full robots.txt body, ASCII or UTF-8.</param>
    /// <param name="options">Optional publishing cleanups; the body itself is parsed verbatim regardless.</param>
    public ParsedRobots(ReadOnlySpan<byte> robotsBody, ParsedRobotsOptions? options = null)
    {
        var (drafted, ranges, arena) = BuildSnapshot(robotsBody);

        this._sitemapRanges = ranges;
        this._arena = arena;
        this._directives = ApplyOptions(drafted, arena, options);
    }

    /// <summary>
    /// Drive the parser and freeze its event output into an owned snapshot. The parser's own
    /// scratch buffers return to the pool inside this method, so nothing it rented outlives it.
    /// </summary>
    private static (Directive[] Directives, ArenaRange[] Sitemaps, byte[] Arena) BuildSnapshot(ReadOnlySpan<byte> robotsBody)
    {
        var parser = new RobotsTxtParser<Builder>(robotsBody, new Builder());

        try
        {
            parser.Parse();

            var handler = parser.Handler;
            var (directives, sitemapRanges) = SplitSitemaps(handler.WrittenDirectives);

            return (directives, sitemapRanges, handler.TrimmedArena());
        }
        finally
        {
            parser.Handler.Dispose();
        }
    }

    /// <summary>
    /// Parses a robots.txt body supplied as a string, encoding it to UTF-8 first: on the stack when
    /// small, in a pooled buffer otherwise.
    /// </summary>
    /// <param name="robotsBody">The full robots.txt body.</param>
    /// <param name="options">Optional publishing cleanups; the body itself is parsed verbatim regardless.</param>
    public ParsedRobots(string robotsBody, ParsedRobotsOptions? options = null)
    {
        var maxBytes = System.Text.Encoding.UTF8.GetByteCount(robotsBody);
        byte[]? rented = null;

        var buffer = maxBytes > RobotsTxtParser.StackBufferSize
            ? rented = ArrayPool<byte>.Shared.Rent(maxBytes)
            : stackalloc byte[maxBytes];

        try
        {
            var written = System.Text.Encoding.UTF8.GetBytes(robotsBody.AsSpan(), buffer);
            var (drafted, ranges, arena) = BuildSnapshot(buffer[..written]);

            this._sitemapRanges = ranges;
            this._arena = arena;
            this._directives = ApplyOptions(drafted, arena, options);
        }
        finally
        {
            if (rented is not null)
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }
    }

    /// <summary>
    /// Reads and parses the first <paramref name="maxBytes" /> bytes of a robots.txt stream.
    /// </summary>
    /// <param name="robotsBody">The robots.txt body stream; the caller keeps ownership and disposes it.</param>
    /// <param name="maxBytes">
    /// The most bytes to read; anything after is ignored, matching Google's
    /// <c>kMaxRobotsTxtLength</c> cap. Must be positive.
    /// </param>
    /// <param name="options">Optional publishing cleanups; the body itself is parsed verbatim regardless.</param>
    /// <param name="cancellationToken">Cancels the stream read.</param>
    public static ValueTask<ParsedRobots> FromStreamAsync(Stream robotsBody, int maxBytes = DefaultMaxBytes, ParsedRobotsOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(robotsBody);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);

        return FromStreamAsyncCore(robotsBody, maxBytes, options, cancellationToken);
    }

    /// <summary>
    /// Reads and parses the first <paramref name="maxBytes" /> bytes of a robots.txt stream,
    /// synchronously, producing the same snapshot as <see cref="FromStreamAsync(Stream, int, ParsedRobotsOptions?, CancellationToken)" />.
    /// </summary>
    /// <param name="robotsBody">The robots.txt body stream; the caller keeps ownership and disposes it.</param>
    /// <param name="maxBytes">
    /// The most bytes to read; anything after is ignored, matching Google's
    /// <c>kMaxRobotsTxtLength</c> cap. Must be positive.
    /// </param>
    /// <param name="options">Optional publishing cleanups; the body itself is parsed verbatim regardless.</param>
    public static ParsedRobots FromStream(Stream robotsBody, int maxBytes = DefaultMaxBytes, ParsedRobotsOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(robotsBody);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);

        var buffer = ArrayPool<byte>.Shared.Rent(InitialRent(robotsBody, maxBytes));

        try
        {
            var filled = 0;

            while (filled < maxBytes)
            {
                if (filled == buffer.Length)
                {
                    buffer = Grow(buffer, filled, maxBytes);
                }

                var read = robotsBody.Read(buffer.AsSpan(filled, Math.Min(buffer.Length, maxBytes) - filled));

                if (read == 0)
                {
                    break;
                }

                filled += read;
            }

            return ParseBuffered(buffer, filled, options);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// The async body of <see cref="FromStreamAsync(Stream, int, ParsedRobotsOptions?, CancellationToken)" />
    /// once the <paramref name="maxBytes" /> precondition has been checked — checked up
    /// front so the call fails synchronously rather than as a faulted task.
    /// </summary>
    private static async ValueTask<ParsedRobots> FromStreamAsyncCore(Stream robotsBody, int maxBytes, ParsedRobotsOptions? options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var buffer = ArrayPool<byte>.Shared.Rent(InitialRent(robotsBody, maxBytes));

        try
        {
            var filled = 0;

            while (filled < maxBytes)
            {
                if (filled == buffer.Length)
                {
                    buffer = Grow(buffer, filled, maxBytes);
                }

                var read = await robotsBody.ReadAsync(buffer.AsMemory(filled, Math.Min(buffer.Length, maxBytes) - filled), cancellationToken).ConfigureAwait(false);

                if (read == 0)
                {
                    break;
                }

                filled += read;
            }

            return ParseBuffered(buffer, filled, options);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Shared tail of both <see cref="FromStreamAsync(Stream, int, ParsedRobotsOptions?, CancellationToken)" />
    /// and <see cref="FromStream(Stream, int, ParsedRobotsOptions?)" />: parse the <paramref name="filled" />
    /// bytes a read loop has written into <paramref name="buffer" />.
    /// </summary>
    private static ParsedRobots ParseBuffered(byte[] buffer, int filled, ParsedRobotsOptions? options)
        => new(buffer.AsSpan(0, filled), options);

    /// <summary>Applies opt-in publishing cleanups to an already built directive set.</summary>
    private static Directive[] ApplyOptions(Directive[] directives, byte[] arena, ParsedRobotsOptions? options)
        => options?.RemoveRootPathRules == true ? RemoveRootPathRules(directives, arena) : directives;

    /// <summary>
    /// Return a copy without the rules for the literal root path ("/") in groups where at least one
    /// other non-empty path rule remains; the array itself is returned when there is no root path rule.
    /// </summary>
    private static Directive[] RemoveRootPathRules(Directive[] directives, byte[] arena)
    {
        var found = false;

        foreach (ref readonly var d in directives.AsSpan())
        {
            if (IsRuleDirective(in d) && IsRootPathRule(in d, arena))
            {
                found = true;
                break;
            }
        }

        if (!found)
        {
            return directives;
        }

        var kept = new List<Directive>(directives.Length);
        var i = 0;

        // Rules ahead of the first user-agent line belong to no group and pass through unchanged.
        while (i < directives.Length && IsRuleDirective(in directives[i]))
        {
            kept.Add(directives[i++]);
        }

        while (i < directives.Length)
        {
            var start = i;

            while (i < directives.Length && !IsRuleDirective(in directives[i]))
            {
                i++;
            }

            while (i < directives.Length && IsRuleDirective(in directives[i]))
            {
                i++;
            }

            var hasOtherRule = false;

            for (var k = start; k < i; k++)
            {
                ref readonly var d = ref directives[k];

                if (IsRuleDirective(in d) && !IsRootPathRule(in d, arena) && (d.Kind is DirectiveKind.Allow || d.Length > 0))
                {
                    hasOtherRule = true;
                    break;
                }
            }

            if (hasOtherRule)
            {
                for (var k = start; k < i; k++)
                {
                    if (!IsRootPathRule(in directives[k], arena))
                    {
                        kept.Add(directives[k]);
                    }
                }
            }
            else
            {
                for (var k = start; k < i; k++)
                {
                    kept.Add(directives[k]);
                }
            }
        }

        return kept.ToArray();
    }

    /// <summary>
    /// Cheap upfront estimate of the buffer size: a seekable stream rents its remaining length,
    /// clamped to between one byte and <paramref name="maxBytes" />; an unseekable stream rents four
    /// kilobytes (at most <paramref name="maxBytes" />) and grows on the first read that fills the buffer.
    /// </summary>
    private static int InitialRent(Stream robotsBody, int maxBytes)
        => robotsBody.CanSeek
            ? (int)Math.Clamp(robotsBody.Length - robotsBody.Position, 1L, maxBytes)
            : Math.Min(InitialStreamRent, maxBytes);

    /// <summary>Rents a buffer of double the current size, capped at the byte limit, copies the payload over, returns the old one.</summary>
    private static byte[] Grow(byte[] buffer, int filled, int maxBytes)
    {
        var grown = ArrayPool<byte>.Shared.Rent((int)Math.Min(buffer.Length * 2L, maxBytes));

        buffer.AsSpan(0, filled).CopyTo(grown);
        ArrayPool<byte>.Shared.Return(buffer);

        return grown;
    }

    /// <summary>
    /// Whether the requesting crawler is allowed to fetch the URL. Rules of every group naming the agent are
    /// combined; the wildcard group applies only when no group names it.
    /// </summary>
    public bool OneAgentAllowed(string userAgent, string url)
    {
        ArgumentNullException.ThrowIfNull(userAgent);

        return Query(userAgent, null, url).Allowed;
    }

    /// <summary>
    /// UTF-8 sibling of the string overload, for callers whose URL already lives in UTF-8.
    /// </summary>
    public bool OneAgentAllowed(string userAgent, ReadOnlySpan<byte> urlUtf8)
    {
        ArgumentNullException.ThrowIfNull(userAgent);

        return QueryUtf8(userAgent, null, urlUtf8).Allowed;
    }

    /// <summary>
    /// Whether the crawlers in the list are allowed to fetch the URL: groups naming any of them are treated as
    /// one crawler's groups, and the wildcard group applies only when none of them is named.
    /// </summary>
    public bool Allowed(IReadOnlyList<string> userAgents, string url)
    {
        ArgumentNullException.ThrowIfNull(userAgents);

        return Query(null, userAgents, url).Allowed;
    }

    /// <summary>
    /// Binds the rules that apply to one agent once, so repeated queries skip the group selection.
    /// Identical verdicts to <see cref="OneAgentAllowed(string, string)" />.
    /// </summary>
    public RobotsAgentView ForAgent(string userAgent)
    {
        ArgumentNullException.ThrowIfNull(userAgent);

        return Bind(oneAgent: userAgent, userAgents: null);
    }

    /// <summary>
    /// Binds the rules that apply to a whole agent list once, so a multi-agent sweep reads verdict
    /// after verdict off one bound view. Identical verdicts to <see cref="Allowed(IReadOnlyList{string}, string)" />.
    /// </summary>
    public RobotsAgentView ForAgents(IReadOnlyList<string> userAgents)
    {
        ArgumentNullException.ThrowIfNull(userAgents);

        return Bind(oneAgent: null, userAgents);
    }

    /// <summary>Collects the allow and disallow rules that apply to the agent or agent list into a bound view.</summary>
    private RobotsAgentView Bind(string? oneAgent, IReadOnlyList<string>? userAgents)
    {
        using var allows = new PooledList<RobotsAgentView.Entry>();
        using var disallows = new PooledList<RobotsAgentView.Entry>();
        var plans = new List<RobotsAgentView.WildcardPlan>();

        var separatedGroups = false;
        var inSpecificGroup = false;
        var hasSpecific = false;
        var directiveKind = (DirectiveKind?)null;

        var directives = _directives;
        var arena = _arena.AsSpan();

        foreach (ref readonly var d in directives.AsSpan())
        {
            if (d.Kind is DirectiveKind.UserAgent && AgentsMatch(arena.Slice(d.Offset, d.Length), oneAgent, userAgents))
            {
                hasSpecific = true;
                break;
            }
        }

        for (var n = 0; n < directives.Length; n++)
        {
            ref readonly var d = ref directives[n];

            switch (d.Kind)
            {
                case DirectiveKind.GlobalUserAgent:
                case DirectiveKind.UserAgent:
                    if (directiveKind is not null)
                    {
                        separatedGroups = inSpecificGroup = false;
                        directiveKind = null;
                    }

                    if (d.Kind is DirectiveKind.GlobalUserAgent)
                    {
                        separatedGroups = true;
                        continue;
                    }

                    if (!AgentsMatch(arena.Slice(d.Offset, d.Length), oneAgent, userAgents))
                    {
                        continue;
                    }

                    hasSpecific = inSpecificGroup = true;
                    continue;

                case DirectiveKind.Allow:
                    if (!separatedGroups && !inSpecificGroup)
                    {
                        continue;
                    }

                    directiveKind = d.Kind;

                    if (inSpecificGroup != hasSpecific)
                    {
                        continue;
                    }

                    allows.Add(RobotsAgentView.Entry.Classify(arena, d.Offset, d.Length, d.Line, plans));

                    if (d.AltLength > 0)
                    {
                        allows.Add(RobotsAgentView.Entry.Classify(arena, d.Offset + d.Length, d.AltLength, d.Line, plans));
                    }

                    continue;

                case DirectiveKind.Disallow:
                    break;

                default:
                    continue;
            }

            if (!separatedGroups && !inSpecificGroup)
            {
                continue;
            }

            directiveKind = d.Kind;

            if (inSpecificGroup != hasSpecific)
            {
                continue;
            }

            disallows.Add(RobotsAgentView.Entry.Classify(arena, d.Offset, d.Length, d.Line, plans));
        }

        return new RobotsAgentView(_arena, allows.AsSpan(), disallows.AsSpan(), CollectionsMarshal.AsSpan(plans), hasSpecific);
    }

    /// <summary>Answers a string URL for one agent or an agent list.</summary>
    internal QueryResult Query(string? oneAgent, IReadOnlyList<string>? userAgents, string url)
    {
        // The URL is transcoded at offset 1, leaving room for a leading slash; small URLs stay on the
        // stack and larger ones use a pooled buffer.
        var maxBytes = checked(System.Text.Encoding.UTF8.GetMaxByteCount(url.Length) + 1);
        byte[]? rented = null;

        var buffer = maxBytes > RobotsTxtParser.StackBufferSize
            ? rented = ArrayPool<byte>.Shared.Rent(maxBytes)
            : stackalloc byte[maxBytes];

        try
        {
            var written = System.Text.Encoding.UTF8.GetBytes(url.AsSpan(), buffer[1..]);
            var path = RobotsTxtParser.GetPathFromBuffer(buffer, written);

            return QueryPath(oneAgent, userAgents, path);
        }
        finally
        {
            if (rented is not null)
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }
    }

    private QueryResult QueryUtf8(string? oneAgent, IReadOnlyList<string>? userAgents, ReadOnlySpan<byte> url)
    {
        // The upstream match path always has a leading slash; adopters hand in either sort. URLs that
        // already carry one - the common case - match straight out of the caller's bytes.
        var path = RobotsTxtParser.GetPathParamsQuery(url, out var needsLeadingSlash);

        return needsLeadingSlash ? QueryWithLeadingSlash(oneAgent, userAgents, path) : QueryPath(oneAgent, userAgents, path);
    }

    /// <summary>Re-adds the upstream's leading slash into a pooled buffer for relative-path sources.</summary>
    private QueryResult QueryWithLeadingSlash(string? oneAgent, IReadOnlyList<string>? userAgents, ReadOnlySpan<byte> path)
    {
        var maxBytes = checked(path.Length + 1);
        byte[]? rented = null;

        var buffer = maxBytes > RobotsTxtParser.StackBufferSize
            ? rented = ArrayPool<byte>.Shared.Rent(maxBytes)
            : stackalloc byte[maxBytes];

        try
        {
            buffer[0] = (byte)'/';
            path.CopyTo(buffer[1..]);

            return QueryPath(oneAgent, userAgents, buffer[..maxBytes]);
        }
        finally
        {
            if (rented is not null)
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }
    }

    private QueryResult QueryPath(string? oneAgent, IReadOnlyList<string>? userAgents, ReadOnlySpan<byte> path)
    {
        var allowSpecificScore = new Score(-1, 0);
        var allowWildcardScore = new Score(-1, 0);
        var disallowSpecificScore = new Score(-1, 0);
        var disallowWildcardScore = new Score(-1, 0);

        // Which user-agent groups the cursor is currently inside: the wildcard one (GlobalUserAgent)
        // and/or a group naming the crawler (UserAgent).
        var globalGroup = false;
        var specificGroup = false;
        var everSeenSpecificAgent = false;
        var directiveKind = (DirectiveKind?)null;

        var directives = _directives;
        var arena = _arena.AsSpan();

        foreach (ref readonly var d in directives.AsSpan())
        {
            switch (d.Kind)
            {
                case DirectiveKind.GlobalUserAgent:
                case DirectiveKind.UserAgent:
                    if (directiveKind is not null)
                    {
                        globalGroup = specificGroup = false;
                        directiveKind = null;
                    }

                    if (d.Kind is DirectiveKind.GlobalUserAgent)
                    {
                        globalGroup = true;
                        continue;
                    }

                    if (!AgentsMatch(arena.Slice(d.Offset, d.Length), oneAgent, userAgents))
                    {
                        continue;
                    }

                    everSeenSpecificAgent = specificGroup = true;
                    continue;

                case DirectiveKind.Allow:
                    if (!globalGroup && !specificGroup)
                    {
                        continue;
                    }

                    directiveKind = d.Kind;

                    if (specificGroup ? allowSpecificScore.Priority >= d.Length : allowWildcardScore.Priority >= d.Length)
                    {
                        continue;
                    }

                    var allowPattern = arena.Slice(d.Offset, d.Length);
                    var allowMatch = RobotsMatcher.Matches(path, allowPattern) ? allowPattern.Length : -1;

                    if (allowMatch < 0 && d.AltLength > 0)
                    {
                        var altPattern = arena.Slice(d.Offset + d.Length, d.AltLength);
                        allowMatch = RobotsMatcher.Matches(path, altPattern) ? altPattern.Length : -1;
                    }

                    if (allowMatch < 0)
                    {
                        continue;
                    }

                    // Keep the longest matching pattern for the crawler's own groups or the wildcard group.
                    if (specificGroup)
                    {
                        if (allowSpecificScore.Priority < allowMatch)
                        {
                            allowSpecificScore = new Score(allowMatch, d.Line);
                        }
                    }
                    else if (allowWildcardScore.Priority < allowMatch)
                    {
                        allowWildcardScore = new Score(allowMatch, d.Line);
                    }

                    continue;

                case DirectiveKind.Disallow:
                    break;

                default:
                    continue;
            }

            // A disallow line likewise keeps the longest matching pattern for the crawler's own groups
            // or the wildcard group.
            if (!globalGroup && !specificGroup)
            {
                continue;
            }

            directiveKind = d.Kind;

            if (specificGroup ? disallowSpecificScore.Priority >= d.Length : disallowWildcardScore.Priority >= d.Length)
            {
                continue;
            }

            var disallowPattern = arena.Slice(d.Offset, d.Length);
            var disallowMatch = RobotsMatcher.Matches(path, disallowPattern) ? disallowPattern.Length : -1;

            if (disallowMatch < 0)
            {
                continue;
            }

            if (specificGroup)
            {
                if (disallowSpecificScore.Priority < disallowMatch)
                {
                    disallowSpecificScore = new Score(disallowMatch, d.Line);
                }
            }
            else if (disallowWildcardScore.Priority < disallowMatch)
            {
                disallowWildcardScore = new Score(disallowMatch, d.Line);
            }
        }

        // Matches from the crawler's own groups decide first; a crawler named by any group ignores the
        // wildcard group; equal priorities go to allow.
        bool allowed;

        if (allowSpecificScore.Priority > 0 || disallowSpecificScore.Priority > 0)
        {
            allowed = disallowSpecificScore.Priority <= allowSpecificScore.Priority;
        }
        else if (everSeenSpecificAgent)
        {
            allowed = true;
        }
        else if (allowWildcardScore.Priority > 0 || disallowWildcardScore.Priority > 0)
        {
            allowed = disallowWildcardScore.Priority <= allowWildcardScore.Priority;
        }
        else
        {
            allowed = true;
        }

        // Set when a specific-group disallow outranks the specific-group allow.
        var disallowedIgnoreGlobal = (allowSpecificScore.Priority > 0 || disallowSpecificScore.Priority > 0) && disallowSpecificScore.Priority > allowSpecificScore.Priority;

        var matchingLine = everSeenSpecificAgent ? Score.Higher(disallowSpecificScore, allowSpecificScore).Line : Score.Higher(disallowWildcardScore, allowWildcardScore).Line;

        return new QueryResult(allowed, matchingLine, everSeenSpecificAgent, disallowedIgnoreGlobal);
    }

    /// <summary>
    /// Group membership test: one agent when oneAgent is set, otherwise any agent of the list. Comparison is ASCII
    /// case-insensitive over the transcoded code units.
    /// </summary>
    private static bool AgentsMatch(ReadOnlySpan<byte> extractedAgent, string? oneAgent, IReadOnlyList<string>? userAgents)
    {
        if (oneAgent is not null)
        {
            return System.Text.Ascii.EqualsIgnoreCase(extractedAgent, oneAgent);
        }

        if (userAgents is not null)
        {
            for (var n = 0; n < userAgents.Count; n++)
            {
                if (System.Text.Ascii.EqualsIgnoreCase(extractedAgent, userAgents[n]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Whether the directive is a path rule a publishing cleanup reasons about.</summary>
    private static bool IsRuleDirective(in Directive d) => d.Kind is DirectiveKind.Allow or DirectiveKind.Disallow;

    /// <summary>Whether the directive is the literal root path rule.</summary>
    private static bool IsRootPathRule(in Directive d, byte[] arena) => IsRuleDirective(in d) && d.Length == 1 && arena[d.Offset] == 47;

    /// <summary>
    /// One directive, addressed by offset into the owning instance's arena; an Allow may carry its
    /// index.html mirror as an alternative range right after its pattern. Small enough to copy freely.
    /// </summary>
    private readonly struct Directive(DirectiveKind kind, int line, int offset, int length, int altLength)
    {
        public DirectiveKind Kind { get; } = kind;

        public int Line { get; } = line;

        public int Offset { get; } = offset;

        public int Length { get; } = length;

        public int AltLength { get; } = altLength;
    }

    /// <summary>
    /// The best match of one ladder: the matched pattern length that ranks it, and the line it came from.
    /// </summary>
    private readonly struct Score(int priority, int line)
    {
        public int Priority { get; } = priority;

        public int Line { get; } = line;

        /// <summary>The one with the higher priority, the second winning ties.</summary>
        public static Score Higher(Score a, Score b) => a.Priority > b.Priority ? a : b;
    }

    /// <summary>
    /// The result of one query: the verdict, the line of the deciding rule, whether a group named the
    /// crawler, and whether a specific-group disallow outranked the specific-group allow.
    /// </summary>
    internal readonly struct QueryResult(bool allowed, int matchingLine, bool everSeenSpecificAgent, bool disallowedIgnoreGlobal)
    {
        public bool Allowed { get; } = allowed;

        public int MatchingLine { get; } = matchingLine;

        public bool EverSeenSpecificAgent { get; } = everSeenSpecificAgent;

        /// <summary>True when a specific-group disallow outranked the specific-group allow.</summary>
        public bool DisallowedIgnoreGlobal { get; } = disallowedIgnoreGlobal;
    }

    /// <summary>Sitemap arena range - offset and length back into this instance's own arena.</summary>
    private readonly record struct ArenaRange(int Offset, int Length);

    /// <summary>
    /// The parser's event handler behind the snapshot: it records each directive and copies its pattern
    /// bytes into a pooled arena the directives address by offset.
    /// </summary>
    private struct Builder : IRobotsParseHandler, IDisposable
    {
        private PooledList<Directive>? _directives;
        private byte[] _arena;
        private int _used;

        public Builder()
        {
            this._directives = null;
            this._used = 0;
            this._arena = [];
        }

        private PooledList<Directive> Directives => this._directives ??= new PooledList<Directive>();

        /// <summary>The directives written so far.</summary>
        public readonly ReadOnlySpan<Directive> WrittenDirectives => this._directives is { } directives ? directives.AsSpan() : default;

        /// <summary>The written arena prefix, copied into exactly-sized storage the snapshot keeps.</summary>
        public readonly byte[] TrimmedArena() => this._arena.AsSpan(0, this._used).ToArray();

        /// <summary>Returns both buffers; the snapshot carries the trimmed arena copy onwards.</summary>
        public void Dispose()
        {
            this._directives?.Dispose();

            if (this._arena.Length is not 0)
            {
                ArrayPool<byte>.Shared.Return(this._arena);
            }

            this._arena = [];
        }

        /// <summary>
        /// Copies <paramref name="bytes"/> into the arena and returns the range's offset; the arena
        /// grows to at least 256 bytes and then doubles.
        /// </summary>
        private int Append(ReadOnlySpan<byte> bytes)
        {
            var required = checked(this._used + bytes.Length);

            if (required > this._arena.Length)
            {
                var geometric = (int)Math.Min((long)this._arena.Length * 2, Array.MaxLength);
                var rented = ArrayPool<byte>.Shared.Rent(Math.Max(required, Math.Max(geometric, 256)));

                this._arena.AsSpan(0, this._used).CopyTo(rented);

                if (this._arena.Length is not 0)
                {
                    ArrayPool<byte>.Shared.Return(this._arena);
                }

                this._arena = rented;
            }

            bytes.CopyTo(this._arena.AsSpan(this._used));

            var offset = this._used;
            this._used += bytes.Length;

            return offset;
        }

        /// <inheritdoc />
        public void HandleRobotsStart()
        {
            // Clearing keeps the rented storage for the new parse.
            this._directives?.Clear();
            this._used = 0;
        }

        public void HandleRobotsEnd()
        {
        }

        public void HandleUserAgent(int lineNum, ReadOnlySpan<byte> value)
        {
            if (value is [(byte)'*', _, ..] || value is [(byte)'*'])
            {
                if (value.Length is 1 || RobotsTxtParser.IsAsciiWhitespace(value[1]))
                {
                    this.Directives.Add(new(DirectiveKind.GlobalUserAgent, lineNum, 0, 0, 0));
                    return;
                }
            }

            var extracted = RobotsMatcher.ExtractUserAgentBytes(value);
            this.Directives.Add(new(DirectiveKind.UserAgent, lineNum, this.Append(extracted), extracted.Length, 0));
        }

        /// <summary>
        /// An allow path whose last segment starts with index.htm also allows its directory: a second
        /// pattern, the path cut after that slash and ended with $, is stored right after it.
        /// </summary>
        public void HandleAllow(int lineNum, ReadOnlySpan<byte> value)
        {
            var offset = this.Append(value);
            var altLength = 0;

            var lastSlash = value.LastIndexOf((byte)'/');

            if (lastSlash >= 0 && value[lastSlash..] is [(byte)'/', (byte)'i', (byte)'n', (byte)'d', (byte)'e', (byte)'x', (byte)'.', (byte)'h', (byte)'t', (byte)'m', ..])
            {
                altLength = lastSlash + 2;
                this.Append(value[..(lastSlash + 1)]);
                this.Append("$"u8);
            }

            this.Directives.Add(new(DirectiveKind.Allow, lineNum, offset, value.Length, altLength));
        }

        public void HandleDisallow(int lineNum, ReadOnlySpan<byte> value) => this.Directives.Add(new(DirectiveKind.Disallow, lineNum, this.Append(value), value.Length, 0));

        public void HandleSitemap(int lineNum, ReadOnlySpan<byte> value) => this.Directives.Add(new(DirectiveKind.Sitemap, lineNum, this.Append(value), value.Length, 0));

        public void HandleUnknownAction(int lineNum, ReadOnlySpan<byte> action, ReadOnlySpan<byte> value)
        {
        }

        public void ReportLineMetadata(int lineNum, in LineMetadata metadata)
        {
        }
    }

    /// <summary>The kinds of directive a snapshot keeps.</summary>
    private enum DirectiveKind : byte
    {
        GlobalUserAgent = 0,
        UserAgent = 1,
        Allow = 2,
        Disallow = 3,
        Sitemap = 4,
    }
}
