/*
 * Progress of one running audit crawl, with crawled, queued and total counts; its text fields
 * default to "Unknown" until they are filled in.
 */
namespace Dalrotix.Core.WebsiteAuditor.Observability;

public sealed class RunningAuditStatus
{
    public long WebsiteAuditCrawlId { get; set; }
    public string ProjectName { get; set; } = "Unknown";
    public string Url { get; set; } = "Unknown";
    public string Stage { get; set; } = "Unknown";
    public int CrawledCount { get; set; }
    public int QueuedCount { get; set; }
    public int TotalCount { get; set; }
}
