/*
 * Serves GET endpoints with hreflang and HTML lang report data for a website audit crawl. Most
 * actions pass a new query object to the base helper GetWebsiteAuditCrawlRequestQueryAsync and
 * return its result. Three actions need extra parameters, so they work differently: they bind a
 * request model, set up the crawl's database session, run a query on ProcessDatabaseSession and
 * return the result as JSON. That order matters because the query runs against the session set up
 * just before it.
 */
namespace Dalrotix.Core.Api.Internal;

using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using Dalrotix.Core.WebsiteAuditor.International.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Urls;

public class WebsiteAuditorReportInternationalController : BaseController
{
    [HttpGet]
    public IActionResult HreflangByHostCount() => GetWebsiteAuditCrawlRequestQueryAsync(new HreflangHostCountAggregateQuery());

    [HttpGet]
    public IActionResult UrlsMissingHreflangCount() => GetWebsiteAuditCrawlRequestQueryAsync(new UrlsWithMissingHreflangCountsQuery());

    [HttpGet]
    public IActionResult UrlsMissingHreflang()
    {
        var req = GetModel<HreflangRequest>();

        // The page requesting this Query might not be viewable if first crawl hasn't finished yet
        GetWebsiteAuditCrawlAndCreateDatabaseSession(req.WebsiteAuditCrawlId);

        return Json(ProcessDatabaseSession.Query(new UrlsWithMissingHreflangAnnotationsByHreflangQuery(req.WebsiteAuditCrawlId, req.Hreflang)));
    }


    [HttpGet]
    public IActionResult IncomingHreflangs()
    {
        var req = GetModel<UrlHashRequest>();

        // The page requesting this Query might not be viewable if first crawl hasn't finished yet
        GetWebsiteAuditCrawlAndCreateDatabaseSession(req.WebsiteAuditCrawlId);

        return Json(ProcessDatabaseSession.Query(new IncomingHreflangByUrlHashQuery(req.WebsiteAuditCrawlId, req.UrlHash)));
    }

    [HttpGet]
    public IActionResult OutgoingHreflangs()
    {
        var req = GetModel<UrlHashRequest>();

        // The page requesting this Query might not be viewable if first crawl hasn't finished yet
        GetWebsiteAuditCrawlAndCreateDatabaseSession(req.WebsiteAuditCrawlId);

        return Json(ProcessDatabaseSession.Query(new OutgoingHreflangByUrlHashQuery(req.WebsiteAuditCrawlId, req.UrlHash)));
    }

    [HttpGet]
    public IActionResult HreflangByRegion() => GetWebsiteAuditCrawlRequestQueryAsync(new HreflangRegionCountAggregateQuery());

    [HttpGet]
    public IActionResult HreflangByLanguage() => GetWebsiteAuditCrawlRequestQueryAsync(new HreflangLanguageCountAggregateQuery());

    [HttpGet]
    public IActionResult UrlsWithHreflangAnnotationsCounts() => GetWebsiteAuditCrawlRequestQueryAsync(new UrlsWithHreflangAnnotationsCountQuery());

    [HttpGet]
    public IActionResult HtmlLanguageCounts() => GetWebsiteAuditCrawlRequestQueryAsync(new HtmlLangQuery());

    /// <summary>
    /// Builds the same HtmlLangQuery as HtmlLanguageCounts, so both actions issue an identical
    /// query.
    /// </summary>
    [HttpGet]
    public IActionResult HtmlLanguageByHostCounts() => GetWebsiteAuditCrawlRequestQueryAsync(new HtmlLangQuery());

    [HttpGet]
    public IActionResult HtmlLanguageByRegion() => GetWebsiteAuditCrawlRequestQueryAsync(new HtmlLangRegionCountAggregateQuery());

    [HttpGet]
    public IActionResult HtmlLanguageByLanguage() => GetWebsiteAuditCrawlRequestQueryAsync(new HtmlLangLanguageCountAggregateQuery());

    [HttpGet]
    public IActionResult UrlsHtmlLanguageCounts() => GetWebsiteAuditCrawlRequestQueryAsync(new HtmlLangSumAggregateQuery());

    /// <summary>
    /// Uses HreflangQuery rather than the HreflangHostCountAggregateQuery used by
    /// HreflangByHostCount.
    /// </summary>
    [HttpGet]
    public IActionResult HreflangByHostCounts() => GetWebsiteAuditCrawlRequestQueryAsync(new HreflangQuery());

    [HttpGet]
    public IActionResult Hreflangs() => GetWebsiteAuditCrawlRequestQueryAsync(new HreflangCountAggregateQuery());

    [HttpGet]
    public IActionResult HtmlLangs() => GetWebsiteAuditCrawlRequestQueryAsync(new HtmlLangCountAggregateQuery());
}
