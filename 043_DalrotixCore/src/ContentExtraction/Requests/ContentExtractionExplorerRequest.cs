/*
 * Carries paging, chosen columns, a filter rule with predicates, sorting and a sheet name for a
 * content extraction explorer request, on top of the base crawl request.
 */
using System.Collections.Generic;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.ContentExtraction.Requests
{
    public class ContentExtractionExplorerRequest: WebsiteAuditCrawlRequest
    {
        public int PageNumber { get; set; }
		
		public List<string> Columns { get; set; }
         
		public Rule Rule { get; set; }
		public List<Predicate> Predicates { get; set; }
        public List<Sort> Sort { get; set; }
		public string SheetName { get; set; }
	}
}
