/*
 * Matches a URI's path and query against path patterns, one per line, and reports whether any
 * pattern matches. Each pattern is encoded once by PathPatternMatcher.Encode at construction, and
 * HasDirectives is true only if at least one was kept. IsPathMatch calls a matcher function, by
 * default PathPatternMatcher.FirstMatch, and treats any non-negative index as a match. When
 * caching is on, results are remembered per URI hash in two lock-guarded sets.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
namespace Dalrotix.Core.Crawler.Scheduling;

public sealed class UriPathDirectiveLookup
{
    // https://support.google.com/webmasters/answer/2620357?hl=en
    // Lowercase, uppercase and mixed case paths are all different.

    internal const int MaxCachedUris = 10000;
    private readonly bool _cachedMatches;
    private byte[][] _patterns = Array.Empty<byte[]>();
    private readonly Func<string, byte[][], int> _firstMatch = PathPatternMatcher.FirstMatch;
    private HashSet<long>? _matched;
    private HashSet<long>? _notMatched;
    public bool HasDirectives { get; private set; }
    private readonly Lock _matchingLock = new();

    public UriPathDirectiveLookup(string content, bool cachedMatches)
    {
        _cachedMatches = cachedMatches;

        if (content.IsNullOrWhiteSpace())
        {
            return; // no need to do anything, `HasDirectives` stays false
        }

        // Splitting on both \r and \n and dropping empty entries gives one trimmed pattern per
        // line for CRLF, LF or CR text.
        string[] lines = content.Split(["\r", "\n"], options: StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0)
        {
            return;
        }

        AddLines(lines);
    }

    public UriPathDirectiveLookup(List<string> urlPaths, bool cachedMatches)
    {
        _cachedMatches = cachedMatches;
        if (urlPaths.Count == 0)
        {
            return;
        }

        AddLines(urlPaths.ToArray());
    }

    /// <summary>
    /// The list constructor runs first, so the patterns are already built before the matcher
    /// function is replaced.
    /// </summary>
    internal UriPathDirectiveLookup(List<string> urlPaths, bool cachedMatches, Func<string, byte[][], int> firstMatch)
        : this(urlPaths, cachedMatches)
    {
        _firstMatch = firstMatch;
    }

    private void AddLines(string[] lines)
    {
        CleanUpRules(lines);
        HasDirectives = _patterns.Length > 0;
        if (HasDirectives && _cachedMatches)
        {
            // Pre-allocate with reasonable initial capacity
            int initialCapacity = Math.Min(lines.Length * 10, 1000);
            // Capacity is ten per line up to 1000, e.g. 5 lines give 50 and 200 lines give 1000.
            _matched = new(initialCapacity);
            _notMatched = new(initialCapacity);
        }
    }

    private void CleanUpRules(string[] lines)
    {
        // Easier to deal with only rules which google robot understands.
        // see:
        // https://developers.google.com/search/docs/advanced/robots/create-robots-txt

        List<byte[]> patterns = new(lines.Length);
        foreach (string raw in lines)
        {
            if (string.IsNullOrEmpty(raw))
            {
                continue;
            }

            // A pattern starting with '?' gets a leading '*', so a query-only rule can match after
            // any path.
            patterns.Add(PathPatternMatcher.Encode(raw.StartsWith('?') ? "*" + raw : raw));
        }

        _patterns = [.. patterns];
    }

    public bool IsPathMatch(string url)
    {
        var uri = new Uri(url);
        return IsPathMatch(uri, UriHelper.UriHash(uri));
    }

    public bool IsPathMatch(Uri uri, long uriHash = 0L)
    {
        if (HasDirectives is false)
        {
            return false;
        }

        if (uriHash == 0L)
        {
            uriHash = UriHelper.UriHash(uri);
        }

        if (uriHash == 0L)
        {
            return false;
        }

        if (_cachedMatches is false)
        {
            return _firstMatch(uri.PathAndQuery, _patterns) >= 0;
        }

        bool result;

        using (_matchingLock.EnterScope())
        {
            if (_matched!.Contains(uriHash))
            {
                return true;
            }

            if (_notMatched!.Contains(uriHash))
            {
                return false;
            }
        }

        // Matching runs outside the lock, so two threads may evaluate the same URI at once. The
        // second add to the set then has no effect.
        result = _firstMatch(uri.PathAndQuery, _patterns) >= 0;

        using (_matchingLock.EnterScope())
        {
            HashSet<long> cache = result ? _matched! : _notMatched!;
            // Once a set holds MaxCachedUris hashes, new results are still returned but are not
            // cached.
            if (cache.Count < MaxCachedUris)
            {
                cache.Add(uriHash);
            }
        }

        return result;
    }
}
