/*
 * Options for the graph queries: root URL id (zero picks the crawl root), depth and node caps, and
 * sampling.
 */
namespace Dalrotix.Core.WebsiteAuditor.Visualisations.ForceDirected;

public sealed record ForceDirectedSettings
{
    public long WebsiteAuditCrawlId { get; set; }
    public long UrlId { get; set; }
    public int MaxDepth { get; set; } = 10;
    public bool OnlyShowIndexable { get; set; }
    public int MaxNodeCount { get; set; } = 10000;
    public bool SampleData { get; set; }
}
