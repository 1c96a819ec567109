/*
 * Request pairing an Id and a WebsiteAuditId with a print settings object.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class WebsiteAuditCrawlPrintSettingsRequest
	{
		public long Id { get; set; }

		public long WebsiteAuditId { get; set; }

		public WebsiteAuditCrawlPrintSettings PrintSettings { get; set; }
	}
}
