/*
 * Base request holding a crawl id plus page size and page index for paging.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class WebsiteAuditCrawlRequest
	{
		public long WebsiteAuditCrawlId { get; set; }
		
		public int PageSize { get; set; }
		
		public int PageIndex { get; set; }
	}
}
