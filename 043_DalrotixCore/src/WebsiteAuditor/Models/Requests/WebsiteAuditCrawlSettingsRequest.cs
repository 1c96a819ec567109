/*
 * Request pairing an Id and a WebsiteAuditId with crawl settings.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class WebsiteAuditCrawlSettingsRequest
	{
		public long Id { get; set; }

		public long WebsiteAuditId { get; set; }

		public WebsiteAuditCrawlSettings Settings { get; set; }
	}
}
