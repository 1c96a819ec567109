/*
 * Serves GET endpoints that return crawl report data for a website audit, with one action per list
 * or aggregate. Each action builds a query object with no arguments and passes it to the inherited
 * GetWebsiteAuditCrawlRequestQueryAsync. The helper's generic argument states the result type that
 * query yields, and the action returns the helper's IActionResult unchanged. The actions take no
 * parameters and keep no state.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.Wappalyzer.Queries;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.Core.WebsiteAuditor.GapAnalysis.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Api.Internal;

public class WebsiteAuditorReportCrawlController : BaseController
{
    [HttpGet]
    public IActionResult GetWebsiteAuditApplicationList()
    {
        return GetWebsiteAuditCrawlRequestQueryAsync<IEnumerable<WebsiteAuditApplication>>(
            new FetchWebsiteAuditApplicationListQuery());
    }


    [HttpGet]
    public IActionResult UrlGapsAggregateCount()
    {
        return GetWebsiteAuditCrawlRequestQueryAsync<ChartCategorySeriesData>(
            new UrlGapsAggregateCountQuery());
    }


    [HttpGet]
    public IActionResult FetchCrawlStatusByDepthAggregate()
    {
        // The item type is nested in FetchCrawlStatusByDepthAggregateQuery, but the query sent is
        // FetchAllCrawlStatusByDepthAggregateQuery, so this generic argument has to match what the
        // sent query returns.
        return GetWebsiteAuditCrawlRequestQueryAsync<List<FetchCrawlStatusByDepthAggregateQuery.CrawlStatusDepthItem>>(
            new FetchAllCrawlStatusByDepthAggregateQuery());
    }


    [HttpGet]
    public IActionResult FetchUrlTypeByDepthAggregate()
    {
        return GetWebsiteAuditCrawlRequestQueryAsync<List<ChartSeries>>(new UrlTypeByDepthAggregateQuery());
    }


    [HttpGet]
    public IActionResult FetchHttpStatusAggregate()
    {
        // HTTP status, crawl source and URL type counts share the List<PropertyCountItem> result
        // shape.
        return GetWebsiteAuditCrawlRequestQueryAsync<List<PropertyCountItem>>(new HttpStatusAggregateAllQuery());
    }


    [HttpGet]
    public IActionResult FetchCrawlSourceAggregate()
    {
        return GetWebsiteAuditCrawlRequestQueryAsync<List<PropertyCountItem>>(new CrawlSourceAggregateAllQuery());
    }


    [HttpGet]
    public IActionResult FetchUrlTypeAggregate()
    {
        return GetWebsiteAuditCrawlRequestQueryAsync<List<PropertyCountItem>>(new UrlTypeAggregateQuery());
    }


    [HttpGet]
    public IActionResult FetchProtocolAggregate()
    {
        // The item type here comes from ProtocolAggregateQuery, while ProtocolAggregateAllQuery is
        // the query actually sent.
        return GetWebsiteAuditCrawlRequestQueryAsync<List<ProtocolAggregateQuery.ProtocolCountItem>>(
            new ProtocolAggregateAllQuery());
    }


    [HttpGet]
    public IActionResult FetchContentTypeAggregateQuery()
    {
        return GetWebsiteAuditCrawlRequestQueryAsync<ChartCategorySeriesData>(new FetchAllContentTypeAggregateQuery());
    }
}
