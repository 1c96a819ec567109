/*
 * One named, timestamped value for an audit crawl; the sparkline cache turns its UnixDate and
 * Value into a chart point.
 */
namespace Dalrotix.Core.Hints;

public sealed record HistoricalData
{
    public string Name { get; set; }

    public long UnixDate { get; set; }

    public long WebsiteAuditId { get; set; }
    
    public long WebsiteAuditCrawlId { get; set; }

    public long Value { get; set; }
}
