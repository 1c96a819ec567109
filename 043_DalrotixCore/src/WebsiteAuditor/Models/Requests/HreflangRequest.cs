/*
 * Crawl request that adds a single hreflang value.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class HreflangRequest : WebsiteAuditCrawlRequest
	{
		public string Hreflang { get; set; }
	}
}
