/*
 * Crawl request with a suffix, sheet name and path for an export.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class ExportRequest : WebsiteAuditCrawlRequest
	{
		public string Suffix { get; set; }

		public string SheetName { get; set; }

		public string Path { get; set; }
	}
}
