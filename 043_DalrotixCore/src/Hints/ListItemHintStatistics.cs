/*
 * Per-crawl URL counts: a crawled total, a breakdown by outcome (success, not found, redirected,
 * disallowed, timed out, forbidden, error), and totals for internal, resource and external URLs.
 */
using Dalrotix.Core.Data;
using Dalrotix.Json;

namespace Dalrotix.Core.Hints;

public sealed class ListItemHintStatistics
{
    public int CrawledUrls { get; set; }

    public int CrawledSuccessUrls { get; set; }

    public int CrawledNotFoundUrls { get; set; }

    public int CrawledRedirectedUrls { get; set; }

    public int CrawledDisallowedUrls { get; set; }
    
    public int CrawledTimedOutUrls { get; set; }

    public int CrawledForbiddenUrls { get; set; }
    
    public int CrawledErrorUrls { get; set; }

    public int InternalUrls { get; set; }

    public int ResourceUrls { get; set; }

    public int ExternalUrls { get; set; }
}
