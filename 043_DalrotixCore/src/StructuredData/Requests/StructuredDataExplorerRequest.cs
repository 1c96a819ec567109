using System.Collections.Generic;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.StructuredData.Requests
{
    /// <summary>
    /// Carries one page of the structured data explorer: entity or property view, columns, filter
    /// rule and predicates, sort order, and the distinct / not-in switches.
    /// </summary>
    public class StructuredDataExplorerRequest : WebsiteAuditCrawlRequest
    {
        public int PageNumber { get; set; }

        public StructuredDataExplorerType ExplorerType { get; set; }

        public List<string> Columns { get; set; }

        public Rule Rule { get; set; }

        public List<Predicate> Predicates { get; set; }

        public List<Sort> Sort { get; set; }

        public bool Distinct { get; set; }

        public bool NotIn { get; set; }

        public string SheetName { get; set; }
    }
}
