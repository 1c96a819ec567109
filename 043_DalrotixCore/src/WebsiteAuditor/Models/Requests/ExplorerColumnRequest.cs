/*
 * Crawl request that adds only a report query type.
 */
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class ExplorerColumnRequest : WebsiteAuditCrawlRequest
	{
		public ReportQueryType Type { get; set; }
	}
}
