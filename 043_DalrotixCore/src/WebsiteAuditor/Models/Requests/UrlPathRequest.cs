/*
 * Crawl request that adds a URL path string.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class UrlPathRequest : WebsiteAuditCrawlRequest
	{
		public string Path { get; set; }
	}
}
