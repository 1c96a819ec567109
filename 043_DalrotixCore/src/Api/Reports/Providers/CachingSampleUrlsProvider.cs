using System.Collections.Concurrent;
using System.Collections.Generic;
using Dalrotix.Core.Hints;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Api.Reports.Providers;

/// <summary>
/// Memoising wrapper around another <see cref="ISampleUrlsProvider"/> that computes a hint's sample
/// URLs once.
///
/// A hint's sample-URL lookups can repeat during a build; memoising per (crawl, hint, max) bounds the
/// work to one resolution per distinct key. Per-instance cache.
/// </summary>
public sealed class CachingSampleUrlsProvider : ISampleUrlsProvider
{
    private readonly ISampleUrlsProvider _inner;
    /// <summary>
    /// Lazy values make the inner provider run once per key even under concurrent GetOrAdd, where
    /// the factory itself may run more than once.
    /// </summary>
    private readonly ConcurrentDictionary<(long CrawlId, string HintId, int Max), System.Lazy<IReadOnlyList<string>>> _cache = new();

    public CachingSampleUrlsProvider(ISampleUrlsProvider inner)
    {
        _inner = inner;
    }

    public IReadOnlyList<string> GetSampleUrls(WebsiteAuditCrawl crawl, Hint hint, int max = 5)
    {
        // A null hint Id maps to the empty string, so all such hints in one crawl share a cache
        // entry.
        var key = (crawl.Id, hint.Id ?? string.Empty, max);
        return _cache
            .GetOrAdd(key, static (k, args) => new System.Lazy<IReadOnlyList<string>>(
                () => args.Inner.GetSampleUrls(args.Crawl, args.Hint, k.Max)), (Inner: _inner, Crawl: crawl, Hint: hint))
            .Value;
    }
}
