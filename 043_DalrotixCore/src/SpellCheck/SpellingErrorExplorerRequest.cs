/*
 * Carries a spelling-error explorer page request for a crawl. Rule, Predicates, Sort and Distinct
 * mirror the query settings, but Columns here are plain names rather than ExplorerColumn objects.
 */
using System.Collections.Generic;
using Dalrotix.Common.Extensions;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.SpellCheck
{
    public class SpellingErrorExplorerRequest : WebsiteAuditCrawlRequest
    {
        public int PageNumber { get; set; }
        public List<string> Columns { get; set; }
        public Rule Rule { get; set; }
        public List<Predicate> Predicates { get; set; }
        public List<Sort> Sort { get; set; }
        public bool Distinct { get; set; }
        public string SheetName { get; set; }
    }
}
