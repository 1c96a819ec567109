using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Api.Internal;

/// <summary>
/// Per-page duplicate lookups and duplicate summary counts. The lookup actions open the crawl's
/// database session themselves before querying. The aggregate actions delegate to the base query
/// helper.
/// </summary>
public class WebsiteAuditorReportDuplicateContentController : BaseController
{
    /// <summary>
    ///     Returns duplicate url results from meta title
    /// </summary>
    [HttpGet]
    public IActionResult FetchDuplicateTitleByUrlId()
    {
        // The lookup uses Id, Hash and WebsiteAuditCrawlId from the bound request.
        var request = GetModel<DuplicateUrlHashRequest>();

        //Set crawl session
        GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);

        // The literal 1 and 100 are passed as the paging arguments, so the response holds at most
        // one fixed page. Callers cannot request further pages.
        var result = ProcessDatabaseSession.Query(new FetchDuplicatesUrlIdQuery(request.Id, request.Hash, 1, 100));

        return Json(result);
    }


    /// <summary>
    ///     Returns a collection of urls relating to the same hash
    /// </summary>
    [HttpGet]
    public IActionResult FetchDuplicateUrlsByUrlId()
    {
        var request = GetModel<DuplicateUrlHashRequest>();

        //Set crawl session
        GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);

        var result =
            ProcessDatabaseSession.Query(new FetchDuplicateUrlsByUrlIdQuery(request.Id, request.Hash, 1, 100));

        return Json(result);
    }


    /// <summary>
    ///     Returns duplicate url results from a content hash
    /// </summary>
    [HttpGet]
    public IActionResult FetchDuplicateContentByUrlId()
    {
        var request = GetModel<DuplicateUrlHashRequest>();

        //Set crawl session
        GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);

        var result =
            ProcessDatabaseSession.Query(new FetchDuplicateContentByUrlIdQuery(request.Id, request.Hash, 1, 100));

        return Json(result);
    }


    /// <summary>
    ///     Returns near duplicate content urls for a url
    /// </summary>
    [HttpGet]
    public IActionResult FetchNearDuplicateContentByUrlId()
    {
        // Near duplicates are found by url id alone. No hash is supplied, so the plain UrlRequest
        // model is bound instead of DuplicateUrlHashRequest.
        var request = GetModel<UrlRequest>();

        //Set crawl session
        GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);

        var result =
            ProcessDatabaseSession.Query(new FetchNearDuplicateContentByUrlIdQuery(request.Id, 1, 100));

        return Json(result);
    }


    /// <summary>
    ///     Returns duplicate url results from a Header 1 hash
    /// </summary>
    [HttpGet]
    public IActionResult FetchDuplicateHeader1sByUrlId()
    {
        var request = GetModel<DuplicateUrlHashRequest>();

        //Set crawl session
        GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);

        var result =
            ProcessDatabaseSession.Query(new FetchDuplicateHeader1sByUrlIdQuery(request.Id, request.Hash, 1, 100));

        return Json(result);
    }


    /// <summary>
    ///     Returns duplicate url results from meta description
    /// </summary>
    [HttpGet]
    public IActionResult FetchDuplicateMetaDescriptionsByUrlId()
    {
        var request = GetModel<DuplicateUrlHashRequest>();

        //Set crawl session
        GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);

        var result =
            ProcessDatabaseSession.Query(new FetchDuplicateMetaDescriptionsByUrlIdQuery(
                request.Id, request.Hash, 1, 100));

        return Json(result);
    }


    /// <summary>
    ///     Returns duplicate url results from meta title and description
    /// </summary>
    [HttpGet]
    public IActionResult FetchDuplicateTitleAndMetaDescriptionsByUrlId()
    {
        var request = GetModel<DuplicateUrlHashRequest>();

        //Set crawl session
        GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);

        // This combined match takes two hashes. Hash and SecondHash are forwarded in that order,
        // after the url id and before the fixed page arguments 1 and 100.
        var result =
            ProcessDatabaseSession.Query(new FetchDuplicateTitleAndMetaDescriptionsByUrlIdQuery(request.Id,
                request.Hash,
                request.SecondHash,
                1,
                100));

        return Json(result);
    }


    /// <summary>
    ///     Returns counts of duplicated results by duplicate types
    /// </summary>
    [HttpGet]
    public IActionResult FetchDuplicateAggregateCount()
    {
        // Summary counts go through the shared helper, so no session is opened explicitly here.
        return GetWebsiteAuditCrawlRequestQueryAsync<DuplicateStatistics>(
            new FetchDuplicateAggregateCountQuery());
    }


    /// <summary>
    ///     Returns counts of duplicated results by depth
    /// </summary>
    [HttpGet]
    public IActionResult FetchDuplicateContentAggregateCountByDepth()
    {
        return GetWebsiteAuditCrawlRequestQueryAsync<List<ChartSeries>>(
            new FetchDuplicateContentAggregateCountByDepthQuery());
    }


    /// <summary>
    ///     Returns counts of duplicated results grouped by path
    /// </summary>
    [HttpGet]
    public IActionResult FetchDuplicateContentByPath()
    {
        // One DuplicateStatistics entry is returned per path group, using the same type as the
        // overall count.
        return GetWebsiteAuditCrawlRequestQueryAsync<IEnumerable<DuplicateStatistics>>(
            new FetchDuplicateContentByPathQuery());
    }
}
