/*
 * Holds the stored analysis for one crawl on top of the inherited analyzer results: row and crawl
 * identifiers, the site's protocol, domain and TLD, and several lists kept as serialized strings.
 */
namespace Dalrotix.Core.WebsiteAuditor.Website;

public sealed class WebsiteAnalysis : WebsiteAnalyzerResults
{
    public long Id { get; set; }
    public long WebsiteAuditCrawlId { get; set; }
    public string? Protocol { get; set; }
    public string? Domain { get; set; }
    public string? Tld { get; set; }
    public string? SerializedApplications { get; set; }
    public string? SerializedNotFoundResults { get; set; }
    public string? SerializedResolvingUrls { get; set; }
    public string SerializedDisallowedJavaScriptExamples { get; set; }
    public string SerializedDisallowedStyleSheetExamples { get; set; }
}
