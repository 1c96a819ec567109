/*
 * Holds the inputs for one anchor-text explorer query: the result page, the columns, the filter
 * rule and predicates, the sort order, whether rows are de-duplicated, and a sheet name.
 */
using Dalrotix.Core.QueryBuilder;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Links.Models;

public class AnchorTextExplorerRequest : WebsiteAuditCrawlRequest
{
    public int PageNumber { get; set; }
    public List<string> Columns { get; set; }
    public Rule Rule { get; set; }
    public List<Predicate> Predicates { get; set; }
    public List<Sort> Sort { get; set; }
    public bool Distinct { get; set; }
    public string SheetName { get; set; }
}
