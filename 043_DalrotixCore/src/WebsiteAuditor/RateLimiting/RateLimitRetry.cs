/*
 * A settable record of one URL whose fetch is held for retry after rate limiting, with its stage,
 * source, parent, depth and redirect summary. It also carries retry state and disposition, counts
 * of attempts, 429 responses and transport failures, and timestamps kept as strings. Stage, Url,
 * FirstObservedUtc and UpdatedUtc start empty, and the other text fields start null.
 */
using Dalrotix.Core.Crawler.RateLimiting;

namespace Dalrotix.Core.WebsiteAuditor.RateLimiting;

public class RateLimitRetry
{
    public long Id { get; set; }

    /// <summary>
    /// The schema puts a unique index on UrlHash together with Stage, so each pair can have only
    /// one journal row.
    /// </summary>
    public long UrlHash { get; set; }

    public string Stage { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string Source { get; set; }

    public string ParentUrl { get; set; }

    public int CrawlDepth { get; set; }

    public bool IsRoot { get; set; }

    public bool IsInternal { get; set; }

    public string RedirectChainSummary { get; set; }

    public RateLimitRetryState State { get; set; }

    public string AttemptId { get; set; }

    public int AttemptCount { get; set; }

    public int RateLimit429Count { get; set; }

    public int TransportFailureCount { get; set; }

    public string LastResponseSummary { get; set; }

    public string NotBeforeUtc { get; set; }

    public int Generation { get; set; }

    public RateLimitRetryDisposition Disposition { get; set; }

    public string FirstObservedUtc { get; set; } = string.Empty;

    public string UpdatedUtc { get; set; } = string.Empty;
}
