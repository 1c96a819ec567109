/*
 * Serves the international part of a website audit report over HTTP GET. Each route binds a
 * request model, opens the process database for the requested crawl, runs one hreflang or HTML
 * lang query on it and returns the result as JSON with status 200. Aggregate queries take no
 * arguments and read from whichever crawl database the session was opened on. The per-URL and
 * per-hreflang queries also receive the crawl id and the bound hash or hreflang value. No handler
 * catches exceptions itself.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.International.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Models.Responses;
using Dalrotix.Core.Logging;
using Dalrotix.Core.WebsiteAuditor.International.Models;

namespace Dalrotix.Core.WebsiteAuditor.International.Modules
{
    class WebsiteAuditorReportInternationalModule : BaseModule
    {
        /// <summary>
        /// Used only in the constructor.
        /// </summary>
        private Application _application;

        public WebsiteAuditorReportInternationalModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "WebsiteAuditorReportInternational")

        {
            _application = application;
            // Records the usage event each time the module is constructed, before any route is
            // handled.
            _application.AddUniqueUserEvent("International Report");

            // Each handler receives Nancy's route parameters as o and ignores them, reading its
            // input through model binding instead.
            Get["/HreflangByRegion"] = HreflangByRegion;
            Get["/HreflangByLanguage"] = HreflangByLanguage;
            Get["/UrlsWithHreflangAnnotationsCounts"] = UrlsWithHreflangAnnotationsCounts;
            Get["/HtmlLanguageCounts"] = HtmlLanguageCounts;
            Get["/HtmlLanguageByRegion"] = HtmlLanguageByRegion;
            Get["/HtmlLanguageByLanguage"] = HtmlLanguageByLanguage;
            Get["/UrlsHtmlLanguageCounts"] = UrlsHtmlLanguageCounts;
            Get["/HreflangByHostCounts"] = HreflangByHostCounts;
            Get["/HtmlLanguageByHostCounts"] = HtmlLanguageByHostCounts;
            Get["/IncomingHreflangs"] = IncomingHreflangs;
            Get["/OutgoingHreflangs"] = OutgoingHreflangs;
            Get["/UrlsMissingHreflangCount"] = UrlsMissingHreflangCount;
            Get["/UrlsMissingHreflang"] = UrlsMissingHreflang;
            Get["/HreflangByHostCount"] = HreflangByHostCount;
            Get["/Hreflangs"] = Hreflangs;
            Get["/HtmlLangs"] = HtmlLangs;
        }

        private Response HreflangByHostCount(object o)
        {
            // Binds WebsiteAuditCrawlId from the request.
            // GetWebsiteAuditCrawlAndCreateDatabaseSession must run before ProcessDatabaseSession
            // is read, because the query below runs on that session.
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // HreflangHostCountAggregateQuery is built without a crawl id, so the crawl is chosen
            // only by the session opened above.
            return Response.AsJson(ProcessDatabaseSession.Query(new HreflangHostCountAggregateQuery()), HttpStatusCode.OK);
        }

        private Response UrlsMissingHreflangCount(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // UrlsWithMissingHreflangCountsQuery likewise runs on the session for the bound crawl.
            return Response.AsJson(ProcessDatabaseSession.Query(new UrlsWithMissingHreflangCountsQuery()), HttpStatusCode.OK);
        }

        private Response UrlsMissingHreflang(object o)
        {
            // HreflangRequest adds a Hreflang value to the crawl id. Both are passed to the query,
            // for example crawl 12 with "en-gb".
            HreflangRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new UrlsWithMissingHreflangAnnotationsByHreflangQuery(request.WebsiteAuditCrawlId, request.Hreflang)), HttpStatusCode.OK);
        }

        private Response IncomingHreflangs(object o)
        {
            // UrlHashRequest identifies one URL by its hash within the crawl, and the incoming
            // query receives both values.
            UrlHashRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new IncomingHreflangByUrlHashQuery(request.WebsiteAuditCrawlId, request.UrlHash)), HttpStatusCode.OK);
        }

        private Response OutgoingHreflangs(object o)
        {
            // Binds the same way as IncomingHreflangs; only the query differs.
            UrlHashRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new OutgoingHreflangByUrlHashQuery(request.WebsiteAuditCrawlId, request.UrlHash)), HttpStatusCode.OK);
        }

        private Response HreflangByRegion(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Region aggregate with no argument beyond the session's crawl.
            return Response.AsJson(ProcessDatabaseSession.Query(new HreflangRegionCountAggregateQuery()), HttpStatusCode.OK);
        }

        private Response HreflangByLanguage(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Language aggregate, read from the session's crawl.
            return Response.AsJson(ProcessDatabaseSession.Query(new HreflangLanguageCountAggregateQuery()), HttpStatusCode.OK);
        }

        private Response UrlsWithHreflangAnnotationsCounts(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Counts of URLs with hreflang annotations for the session's crawl.
            return Response.AsJson(ProcessDatabaseSession.Query(new UrlsWithHreflangAnnotationsCountQuery()), HttpStatusCode.OK);
        }

        private Response HtmlLanguageCounts(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // HtmlLangQuery takes no arguments. HtmlLanguageByHostCounts runs the same query, so
            // both routes return the same JSON.
            return Response.AsJson(ProcessDatabaseSession.Query(new HtmlLangQuery()), HttpStatusCode.OK);
        }

        private Response HtmlLanguageByHostCounts(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new HtmlLangQuery()), HttpStatusCode.OK);
        }

        private Response HtmlLanguageByRegion(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Region aggregate of HTML lang values.
            return Response.AsJson(ProcessDatabaseSession.Query(new HtmlLangRegionCountAggregateQuery()), HttpStatusCode.OK);
        }

        private Response HtmlLanguageByLanguage(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Language aggregate of HTML lang values.
            return Response.AsJson(ProcessDatabaseSession.Query(new HtmlLangLanguageCountAggregateQuery()), HttpStatusCode.OK);
        }

        private Response UrlsHtmlLanguageCounts(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // HtmlLangSumAggregateQuery feeds the UrlsHtmlLanguageCounts route.
            return Response.AsJson(ProcessDatabaseSession.Query(new HtmlLangSumAggregateQuery()), HttpStatusCode.OK);
        }

        private Response HreflangByHostCounts(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // HreflangByHostCounts runs HreflangQuery, while HreflangByHostCount, one letter
            // apart, runs HreflangHostCountAggregateQuery.
            return Response.AsJson(ProcessDatabaseSession.Query(new HreflangQuery()), HttpStatusCode.OK);
        }

        private Response Hreflangs(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Returns HreflangCountAggregateQuery for the bound crawl.
            return Response.AsJson(ProcessDatabaseSession.Query(new HreflangCountAggregateQuery()), HttpStatusCode.OK);
        }

        private Response HtmlLangs(object o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            // Mirrors Hreflangs, using HtmlLangCountAggregateQuery.
            return Response.AsJson(ProcessDatabaseSession.Query(new HtmlLangCountAggregateQuery()), HttpStatusCode.OK);
        }
    }
}
