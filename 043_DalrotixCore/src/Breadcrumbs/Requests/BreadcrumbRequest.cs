/*
 * Carries the crawl id, an optional filter path and a depth for a breadcrumb lookup.
 */
namespace Dalrotix.Core.Breadcrumbs.Requests;

public class BreadcrumbRequest
{
    public long WebsiteAuditCrawlId { get; set; }

    public string? Filter { get; set; }

    public int Depth { get; set; }
}
