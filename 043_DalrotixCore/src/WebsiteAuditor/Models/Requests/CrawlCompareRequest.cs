/*
 * Request naming two crawl ids to compare and a sheet name.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class CrawlCompareRequest
	{
		public long WebsiteAuditCrawlIdOne { get; set; }
		
		public long WebsiteAuditCrawlIdTwo { get; set; }

		public string SheetName { get; set; }
	}
}
