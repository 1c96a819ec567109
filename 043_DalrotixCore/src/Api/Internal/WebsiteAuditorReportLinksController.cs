using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Api.Extensions;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.Api.Internal
{
    /// <summary>
    /// Serves the link endpoints of a website audit report. Every action first resolves the crawl
    /// from the request and opens that crawl's database session, then runs one query against it and
    /// returns the result as JSON.
    /// </summary>
    public class WebsiteAuditorReportLinksController : BaseController
    {
        #region External Domains

        /// <summary>
        /// Fetches relevant data for the Overview External Domains list (follow and nofollow linked domains)
        /// </summary>
        /// <returns>IActionResult containing list of domains</returns>
        [HttpGet]
        public IActionResult ExternalDomains()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            // The return value is discarded, but the call is still required: it opens the session
            // that ProcessDatabaseSession uses on the next lines. Moving the query above it, or
            // removing it, would leave the query without the crawl's session.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // This query takes fixed paging arguments of 0 and 25. The overview list therefore
            // never pages, whatever the request carries.
            var query = new ExternalDomainsQuery(request.WebsiteAuditCrawlId, 0, 25);

            return Json(ProcessDatabaseSession.Query(query));
        }

        #endregion


        #region Subdomains

        [HttpGet]
        public IActionResult Subdomains()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            // This call must come before the query, for the same reason as in ExternalDomains.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // The paging arguments are fixed at 0 and 25, the same as ExternalDomains.
            var query = new SubdomainsQuery(request.WebsiteAuditCrawlId, 0, 25);

            return Json(ProcessDatabaseSession.Query(query));
        }

        #endregion


        #region Top Internal Linked Pages

        /// <summary>
        /// Fetches relevant data for the Overview Top Internal Linked Pages list (by follow and nofollow incoming links)
        /// </summary>
        /// <returns>IActionResult containing list of pages</returns>
        [HttpGet]
        public IActionResult TopInternalLinkedPages()
        {
            // The shared helper handles the request model, the session and the JSON result itself.
            // That is why this action builds only the query.
            return GetWebsiteAuditCrawlRequestQueryAsync(new TopInternalLinkedPagesQuery());
        }

        #endregion


        #region Page Authority Distribution

        /// <summary>
        /// Fetches relevant data for the Overview Internal Link Equity Distribution (Page Authority)
        /// </summary>
        /// <returns>IActionResult containing percentile items</returns>
        [HttpGet]
        public IActionResult InternalFollowIncomingLinkPercentile()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            // The query receives neither the crawl id nor the session. It depends entirely on the
            // session opened here.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // It takes no constructor arguments, so the crawl is chosen only by the session opened
            // above.
            var query = new InternalFollowIncomingLinkPercentileQuery();

            return Json(ProcessDatabaseSession.Query(query));
        }

        #endregion


        #region Link PageRank Distribution

        /// <summary>
        /// Fetches relevant data for the Overview Internal Link Equity Distribution by URL
        /// </summary>
        /// <returns>IActionResult containing percentile items</returns>
        [HttpGet]
        public IActionResult InternalFollowIncomingLinkUrlPercentile()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new InternalFollowIncomingLinkUrlPercentileQuery());
        }

        #endregion


        #region Grouped Incoming Links by Linking URL | Linking Domain

        /// <summary>
        /// Fetches relevant data for the Grouped Incoming Links by URL and by Domain sections
        /// </summary>
        /// <returns>IActionResult containing counts of incoming links by URL and by Domain</returns>
        [HttpGet]
        public IActionResult GroupedIncomingLinkingUrlsAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new GroupedIncomingLinkingUrlsAggregateQuery());
        }

        /// <summary>
        /// Fetches relevant data for the Incoming Links visualisation
        /// </summary>
        /// <returns>IActionResult containing property counts</returns>
        [HttpGet]
        public IActionResult GroupedIncomingLinksAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new GroupedIncomingLinksAggregateQuery());
        }

        #endregion


        #region Internal Links by URL Type

        /// <summary>
        /// Fetches category/series chart data for Internal Links by URL Type chart 
        /// </summary>
        /// <returns>IActionResult containing counts of urls grouped by content type</returns>
        [HttpGet]
        public IActionResult InternalLinksByUrlTypeAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new InternalLinksByUrlTypeAggregateQuery());
        }

        #endregion


        #region Fetch Link Equity Score Aggregate (Overview)

        /// <summary>
        /// Fetches the link equity score aggregate for the Overview
        /// </summary>
        /// <returns>IActionResult containing property counts grouped by link equity score</returns>
        [HttpGet]
        public IActionResult LinkEquityScoreAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new LinkEquityScoreAggregateQuery());
        }

        #endregion


        #region Internal Inlink URL Aggregate

        [HttpGet]
        public IActionResult InternalInlinkUrlAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new InternalInlinkUrlAggregateQuery());
        }

        #endregion


        #region Grouped Internal Follow/Nofollow Aggregates

        [HttpGet]
        public IActionResult InternalFollowNofollowAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new InternalFollowNofollowAggregateQuery());
        }

        #endregion


        #region Grouped External Follow/Nofollow Aggregates

        [HttpGet]
        public IActionResult ExternalFollowNofollowAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new ExternalFollowNofollowAggregateQuery());
        }

        #endregion


        #region Bookmark Links

        /// <summary>
        /// Fetches links where the Href is the same as the source URL
        /// </summary>
        /// <returns>IActionResult containing list of links</returns>
        [HttpGet]
        public IActionResult BookmarkLinksToSelf()
        {
            var request = GetModel<UrlHashRequest>();
            // Unlike the aggregate actions, the bookmark and link fetchers pass the session into
            // the query and also run it through ProcessDatabaseSession.
            var databaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // The paging arguments here are 1 and 100, not the 0 and 25 used by the overview
            // lists. The two sets of numbers should not be copied from one kind of action to the
            // other.
            var query = new FetchBookmarkLinksQuery(databaseSession, BookmarkType.Self, request.UrlHash, 1, 100);
            var links = ProcessDatabaseSession.Query(query);

            return Json(links);
        }

        /// <summary>
        /// Fetches outgoing bookmark links for a specific URL
        /// </summary>
        /// <returns>IActionResult containing list of links</returns>
        [HttpGet]
        public IActionResult BookmarkLinksOutgoing()
        {
            var request = GetModel<UrlHashRequest>();
            var databaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Only the BookmarkType differs from the other two bookmark actions. The paging is the
            // same fixed 1 and 100.
            var query = new FetchBookmarkLinksQuery(databaseSession, BookmarkType.Outgoing, request.UrlHash, 1, 100);
            var links = ProcessDatabaseSession.Query(query);

            return Json(links);
        }

        /// <summary>
        /// Returns links on the page where the Hrefs of Links match the Source URLs of other links on the page.
        /// </summary>
        /// <returns>IActionResult containing links with a type bookmark</returns>
        [HttpGet]
        public IActionResult BookmarkLinksIncoming()
        {
            var request = GetModel<UrlHashRequest>();
            var databaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Incoming here compares links within the page itself, as the summary describes,
            // rather than links from other pages.
            var query = new FetchBookmarkLinksQuery(databaseSession, BookmarkType.Incoming, request.UrlHash, 1, 100);
            var links = ProcessDatabaseSession.Query(query);

            return Json(links);
        }

        #endregion
        

        #region Incoming/Outgoing Links Fetchers

        [HttpGet]
        public IActionResult IncomingLinks()
        {
            var request = GetModel<UrlHashRequest>();
            // The page is identified by its UrlHash within the given crawl.
            var databaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var query = new FetchIncomingLinksQuery(databaseSession, request.UrlHash, 1, 100);
            var links = ProcessDatabaseSession.Query(query);

            return Json(links);
        }

        /// <summary>
        /// Fetches outgoing internal follow links for a specific URL
        /// </summary>
        /// <returns>IActionResult containing list of links</returns>
        [HttpGet]
        public IActionResult OutgoingInternalLinks()
        {
            var request = GetModel<UrlHashRequest>();
            var databaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // The refiner false selects internal links. OutgoingExternalLinks passes true, and
            // OutgoingLinks passes null to return both.
            var query = new FetchOutgoingLinksQuery(databaseSession, request.UrlHash, false, 1, 100);
            var links = ProcessDatabaseSession.Query(query);

            return Json(links);
        }

        /// <summary>
        /// Fetches outgoing external follow links for a specific URL
        /// </summary>
        /// <returns>IActionResult containing list of links</returns>
        [HttpGet]
        public IActionResult OutgoingExternalLinks()
        {
            var request = GetModel<UrlHashRequest>();
            var databaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // The refiner true selects external links.
            var query = new FetchOutgoingLinksQuery(databaseSession, request.UrlHash, true, 1, 100);
            var links = ProcessDatabaseSession.Query(query);

            return Json(links);
        }

        /// <summary>
        /// Fetches all outgoing links for a specific URL
        /// </summary>
        /// <returns>IActionResult containing list of links</returns>
        [HttpGet]
        public IActionResult OutgoingLinks()
        {
            var request = GetModel<UrlHashRequest>();
            var databaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // No refiner
            var query = new FetchOutgoingLinksQuery(databaseSession, request.UrlHash, null, 1, 100);
            var links = ProcessDatabaseSession.Query(query);

            return Json(links);
        }

        #endregion


        #region Anchor Text Fetchers

        [HttpGet]
        public IActionResult IncomingAnchorText()
        {
            var request = GetModel<UrlHashRequest>();
            var databaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // This query has no paging arguments, unlike the link fetchers above.
            var query = new FetchIncomingAnchorTextQuery(databaseSession, request.UrlHash);
            var links = ProcessDatabaseSession.Query(query);

            return Json(links);
        }

        [HttpGet]
        public IActionResult OutgoingAnchorText()
        {
            var request = GetModel<UrlHashRequest>();
            var databaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // This query also has no paging arguments.
            var query = new FetchOutgoingAnchorTextQuery(databaseSession, request.UrlHash);
            var links = ProcessDatabaseSession.Query(query);

            return Json(links);
        }

        #endregion


        #region Internal/External Anchor Text Aggregates

        [HttpGet]
        public IActionResult InternalAnchorText()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var databaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // This constructor takes PageSize before PageIndex, the reverse of the order the other
            // queries use for their paging numbers. Swapping them would go unnoticed by the
            // compiler, since both are passed from the request model.
            var query = new FetchInternalAnchorTextQuery(databaseSession, request.PageSize, request.PageIndex);
            var links = ProcessDatabaseSession.Query(query);

            return Json(links);
        }

        [HttpGet]
        public IActionResult ExternalAnchorText()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();
            var databaseSession = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // The argument order is the same as InternalAnchorText: size first, then index.
            var query = new FetchExternalAnchorTextQuery(databaseSession, request.PageSize, request.PageIndex);
            var links = ProcessDatabaseSession.Query(query);

            return Json(links);
        }

        #endregion


        #region Followed Link Aggregations by Content Type

        /// <summary>
        /// Fetches category/series chart data for internal followed links by content type
        /// </summary>
        /// <returns>IActionResult containing counts of links grouped by content type</returns>
        [HttpGet]
        public IActionResult FetchContentTypeAggregateQuery()
        {
            // The action name ends in Query, but it is still the route name for an action, and
            // renaming it changes the endpoint.
            return GetWebsiteAuditCrawlRequestQueryAsync(new InternalFollowedLinksByContentTypeAggregateQuery());
        }

        #endregion
        
        
        #region Link Fetchers

        [HttpGet]
        public IActionResult GetLinkByHrefHash()
        {
            // NOTE: this actually gets the links, not the links pages!

            var websiteAuditCrawlId = Request.GetQueryString("websiteAuditCrawlId").ToInt();
            // This action reads the crawl id and hash straight from the query string instead of
            // using GetModel. So the parameter names websiteAuditCrawlId and hrefHash are part of
            // its contract.
            var hrefHash = Request.GetQueryString("hrefHash").ToInt();

            // This call must run before the query below, which relies on the session it opens.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlId);

            // The query receives only the hash. The crawl is chosen only by the session opened
            // above.
            return Json(ProcessDatabaseSession.Query(new GetLinkByHrefHashQuery(hrefHash)));
        }

        #endregion
    }
}
