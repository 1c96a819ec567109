/*
 * Exposes POST endpoints that each take a crawl id from the request body and hand it, with a new
 * keyword query object, to the inherited GetWebsiteAuditCrawlRequestQueryAsync helper, whose
 * result is returned as is. UrlKeywords works differently: it prepares the crawl's database
 * session itself, then runs a URL keyword query built from the request's hash and page size and
 * returns the result as JSON.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.WebsiteAuditor.Keywords.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.Api.Internal;

public class WebsiteAuditorKeywordsController : BaseController
{
    [HttpPost]
    public IActionResult ClicksByBranded([FromBody] WebsiteAuditCrawlRequest websiteAuditCrawlRequest)
    {
        return GetWebsiteAuditCrawlRequestQueryAsync(websiteAuditCrawlRequest.WebsiteAuditCrawlId,
            new ClicksByBrandedQuery());
    }

    [HttpPost]
    public IActionResult ImpressionsByBranded([FromBody] WebsiteAuditCrawlRequest websiteAuditCrawlRequest)
    {
        return GetWebsiteAuditCrawlRequestQueryAsync(websiteAuditCrawlRequest.WebsiteAuditCrawlId,
            new ImpressionsByBrandedQuery());
    }

    [HttpPost]
    public IActionResult KeywordsByBranded([FromBody] WebsiteAuditCrawlRequest websiteAuditCrawlRequest)
    {
        return GetWebsiteAuditCrawlRequestQueryAsync(websiteAuditCrawlRequest.WebsiteAuditCrawlId,
            new KeywordsByBrandedQuery());
    }

    [HttpPost]
    public IActionResult ClicksByPosition([FromBody] WebsiteAuditCrawlRequest websiteAuditCrawlRequest)
    {
        return GetWebsiteAuditCrawlRequestQueryAsync(websiteAuditCrawlRequest.WebsiteAuditCrawlId,
            new ClicksByPositionQuery());
    }

    [HttpPost]
    public IActionResult UrlKeywords([FromBody] UrlHashRequest urlHashRequest)
    {
        // The returned crawl is discarded; the call only has to run before ProcessDatabaseSession
        // is queried on the next line.
        GetWebsiteAuditCrawlAndCreateDatabaseSession(urlHashRequest.WebsiteAuditCrawlId);
        return Json(ProcessDatabaseSession.Query(new GoogleSearchConsoleUrlKeywordsQuery(urlHashRequest.UrlHash,
            urlHashRequest.PageSize)));
    }
}
