/*
 * Holds a count for one hreflang value within the crawl given by WebsiteAuditCrawlId. Hreflang may
 * be null.
 */
namespace Dalrotix.Core.WebsiteAuditor.International;

public class HreflangCountItem
{
	public int Id { get; set; }
	public long WebsiteAuditCrawlId { get; set; }
	public int Count { get; set; }
	public string? Hreflang { get; set; }
}
