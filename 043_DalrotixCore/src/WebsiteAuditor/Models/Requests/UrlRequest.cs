/*
 * Crawl request for one record id and hint id; DuplicateResourceRequest and
 * DuplicateUrlHashRequest extend it.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class UrlRequest : WebsiteAuditCrawlRequest
	{
		public long Id { get; set; }

		public string HintId { get; set; }
	}
}
