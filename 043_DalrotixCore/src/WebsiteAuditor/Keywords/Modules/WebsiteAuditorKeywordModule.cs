/*
 * Serves Google Search Console keyword reports for an audit crawl as POST endpoints that return
 * JSON. Every handler binds the request body, then opens the crawl's database session from its
 * WebsiteAuditCrawlId, then runs one query on ProcessDatabaseSession and serialises the result.
 * Chart endpoints bind a WebsiteAuditCrawlRequest and give their query nothing else. Per-URL
 * keyword endpoints bind a UrlHashRequest and pass its UrlHash and PageSize.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Tables;
using Dalrotix.Core.WebsiteAuditor.Keywords.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.WebsiteAuditor.Keywords.Modules
{
    internal class WebsiteAuditorKeywordModule : BaseModule
    {
        private readonly Application _application;

        /// <summary>
        /// Each construction records a "Keyword Report" user event through the application and maps
        /// ten POST routes to the handlers below.
        /// </summary>
        public WebsiteAuditorKeywordModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "WebsiteAuditorKeywords")
        {
            _application = application;
            _application.AddUniqueUserEvent("Keyword Report");

            Post["/UrlKeywords"] = UrlKeywords;
            Post["/UrlDesktopKeywords"] = UrlDesktopKeywords;
            Post["/UrlTabletKeywords"] = UrlTabletKeywords;
            Post["/UrlMobileKeywords"] = UrlMobileKeywords;

            Post["/ClicksByPosition"] = ClicksByPosition;
            Post["/ClicksByDevice"] = ClicksByDevice;
            Post["/ImpressionsByDevice"] = ImpressionsByDevice;
            Post["/ClicksByBranded"] = ClicksByBranded;
            Post["/ImpressionsByBranded"] = ImpressionsByBranded;
            Post["/KeywordsByBranded"] = KeywordsByBranded;
        }

        /// <summary>
        /// Keep the session call before the query. The query object carries no crawl id, so the
        /// only link to the requested crawl is the session that the call opens.
        /// </summary>
        private Response ClicksByBranded(object o)
        {
            var crawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession.Query(new ClicksByBrandedQuery()));
        }
        private Response ImpressionsByBranded(object o)
        {
            var crawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession.Query(new ImpressionsByBrandedQuery()));
        }
        private Response KeywordsByBranded(object o)
        {
            var crawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession.Query(new KeywordsByBrandedQuery()));
        }

        /// <summary>
        /// The device and position breakdowns follow the same pattern as the branded handlers; only
        /// the query class differs.
        /// </summary>
        private Response ClicksByDevice(object o)
        {
            var crawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession.Query(new ClicksByDeviceQuery()));
        }

        private Response ImpressionsByDevice(object o)
        {
            var crawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession.Query(new ImpressionsByDeviceQuery()));
        }

        private Response ClicksByPosition(object o)
        {
            var crawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession.Query(new ClicksByPositionQuery()));
        }

        /// <summary>
        /// Returns keyword rows for the single URL named by UrlHash. PageSize goes to the query
        /// unchanged, and the desktop, tablet and mobile handlers below differ only in their query
        /// class.
        /// </summary>
        private Response UrlKeywords(object o)
        {
            var crawlRequest = this.Bind<UrlHashRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);
            
            var data = ProcessDatabaseSession.Query(new GoogleSearchConsoleUrlKeywordsQuery(crawlRequest.UrlHash, crawlRequest.PageSize));
            return Response.AsJson(data);
        }

        /// <summary>
        /// Desktop variant of UrlKeywords.
        /// </summary>
        private Response UrlDesktopKeywords(object o)
        {
            var crawlRequest = this.Bind<UrlHashRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);

            var data = ProcessDatabaseSession.Query(new GoogleSearchConsoleUrlKeywordsByDesktopQuery(crawlRequest.UrlHash, crawlRequest.PageSize));
            return Response.AsJson(data);
        }

        /// <summary>
        /// Tablet variant of UrlKeywords.
        /// </summary>
        private Response UrlTabletKeywords(object o)
        {
            var crawlRequest = this.Bind<UrlHashRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);

            var data = ProcessDatabaseSession.Query(new GoogleSearchConsoleUrlKeywordsByTabletQuery(crawlRequest.UrlHash, crawlRequest.PageSize));
            return Response.AsJson(data);
        }

        /// <summary>
        /// Mobile variant of UrlKeywords.
        /// </summary>
        private Response UrlMobileKeywords(object o)
        {
            var crawlRequest = this.Bind<UrlHashRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(crawlRequest.WebsiteAuditCrawlId);

            var data = ProcessDatabaseSession.Query(new GoogleSearchConsoleUrlKeywordsByMobileQuery(crawlRequest.UrlHash, crawlRequest.PageSize));
            return Response.AsJson(data);
        }
    }
}
