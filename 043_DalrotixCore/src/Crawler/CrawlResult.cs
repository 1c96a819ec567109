/*
 * Holds the outcome of one crawl run: its root address, elapsed time, why it stopped or paused,
 * any rate-limit request, the exception raised and the crawl context.
 */
using Dalrotix.Core.Crawler.RateLimiting.Integration;

namespace Dalrotix.Core.Crawler;

public sealed class CrawlResult
{
    public CrawlResult()
    {
    }

    public Uri RootUri { get; set; }
    public TimeSpan Elapsed { get; set; }
    /// <summary>
    /// Derived, not stored, so setting ErrorException is the only way to mark a failed crawl.
    /// </summary>
    public bool ErrorOccurred => ErrorException != null;
    public string ReasonStopped { get; set; }

    public bool Pause { get; set; }
    public bool HasDroppedConnection { get; set; }
    public string ReasonForPause { get; set; }

    public RateLimitLifecycleRequest RateLimitRequest { get; set; }

    public Exception ErrorException { get; set; }
    public CrawlContext CrawlContext { get; set; }
}
