/*
 * Request naming a crawl and URL with PDF content, and whether that content includes a cover page.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class ConvertPdfRequest
	{
		public long WebsiteAuditCrawlId { get; set; }

		public string Url { get; set; }
		
		public string Pdf { get; set; }

		public bool IncludesCoverPage { get; set; }
	}
}
