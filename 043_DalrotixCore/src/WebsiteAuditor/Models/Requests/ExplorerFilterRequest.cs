/*
 * Crawl request with a report query type and a list of predicates supplied in advance.
 */
using System.Collections.Generic;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class ExplorerFilterRequest : WebsiteAuditCrawlRequest
	{
		public ReportQueryType Type { get; set; }

		public List<Predicate> PreloadedPredicates { get; set; }
	}
}
