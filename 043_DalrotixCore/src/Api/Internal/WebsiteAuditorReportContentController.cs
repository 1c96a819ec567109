/*
 * Exposes seven parameterless GET actions that each report one content or search-traffic aggregate
 * for a website audit. Each action builds a new query object and passes it to the inherited
 * GetWebsiteAuditCrawlRequestQueryAsync, returning that result unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.WebsiteAuditor.Content.Queries;
using Dalrotix.Core.WebsiteAuditor.SearchTraffic;

namespace Dalrotix.Core.Api.Internal;

public class WebsiteAuditorReportContentController : BaseController
{
    [HttpGet]
    public IActionResult ReadabilityAggregate()
    {
        // Each request creates its own query instance, so these actions share no query state
        // between calls.
        return this.GetWebsiteAuditCrawlRequestQueryAsync(
            new ReadabilityAggregateQuery());
    }

    [HttpGet]
    public IActionResult OrganicVisitsPercentile()
    {
        return this.GetWebsiteAuditCrawlRequestQueryAsync(
            new OrganicVisitsPercentileQuery());
    }

    [HttpGet]
    public IActionResult HtmlOrganicVisitsIndexableAggregate()
    {
        return this.GetWebsiteAuditCrawlRequestQueryAsync(
            new HtmlOrganicVisitsIndexableAggregateQuery());
    }

    [HttpGet]
    public IActionResult HtmlOrganicVisitsNotIndexableAggregate()
    {
        // Differs from the indexable action above only in the query type it passes.
        return this.GetWebsiteAuditCrawlRequestQueryAsync(
            new HtmlOrganicVisitsNotIndexableAggregateQuery());
    }

    [HttpGet]
    public IActionResult SentimentAggregate()
    {
        return this.GetWebsiteAuditCrawlRequestQueryAsync(
            new SentimentAggregateQuery());
    }

    [HttpGet]
    public IActionResult HtmlOrganicVisitsAggregate()
    {
        return this.GetWebsiteAuditCrawlRequestQueryAsync(
            new HtmlOrganicVisitsAggregateQuery());
    }
    
    [HttpGet]
    public IActionResult DwellTimeAggregate()
    {
        // Uses the same pattern as the other actions.
        return this.GetWebsiteAuditCrawlRequestQueryAsync(
            new DwellTimeAggregateQuery());
    }
}
