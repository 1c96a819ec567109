namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Identity of one retry-journal entry: the signed URL hash together with the crawl stage,
/// matching the unique (UrlHash, Stage) index of the RateLimitRetry table.
/// </summary>
public readonly record struct RateLimitRetryKey(long UriHash, string Stage);
