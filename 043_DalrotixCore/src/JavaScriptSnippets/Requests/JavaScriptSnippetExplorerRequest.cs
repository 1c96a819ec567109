using System.Collections.Generic;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.JavaScriptSnippets.Requests
{
    /// <summary>
    /// Carries one page of the JavaScript snippet results view: columns, filter rule and
    /// predicates, sort order and the sheet, on top of the crawl request fields.
    /// </summary>
    public class JavaScriptSnippetExplorerRequest : WebsiteAuditCrawlRequest
    {
        public int PageNumber { get; set; }

        public List<string> Columns { get; set; }

        public Rule Rule { get; set; }

        public List<Predicate> Predicates { get; set; }

        public List<Sort> Sort { get; set; }

        public string SheetName { get; set; }
    }
}
