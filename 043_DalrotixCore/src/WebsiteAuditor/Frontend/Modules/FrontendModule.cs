/*
 * Serves the front-end report as a Nancy module of GET routes over one crawl's database. Each
 * handler binds query values into a request model and opens the crawl's session with
 * GetWebsiteAuditCrawlAndCreateDatabaseSession. It then runs a single query on
 * ProcessDatabaseSession, which must happen after the session is opened. The coverage routes page
 * through parsed stylesheets and scripts, and the by-hash routes fetch one parsed file. Four text
 * routes reuse those single-file queries but return just one text field as plain text instead of
 * JSON.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.Cookies.Query;
using Dalrotix.Core.WebsiteAuditor.Frontend.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Nancy;
using Nancy.ModelBinding;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Modules {
    internal class FrontendModule : BaseModule {
        private readonly Application _application;

        public FrontendModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "WebsiteAuditorReportFrontend") {
            _application = application;
            _application.AddUniqueUserEvent("Front-end Report");

            // Routes are registered in the constructor, so each path is bound to its handler when
            // the module is built.
            Get["/StylesheetCoverage"] = StylesheetCoverage;
            Get["/ScriptCoverage"] = ScriptCoverage;
            Get["/ScriptByUrlHash"] = ScriptByUrlHash;
            Get["/StyleSheetByUrlHash"] = StyleSheetByUrlHash;
            Get["/OriginalTextStyleSheetByUrlHash"] = OriginalTextStyleSheetByUrlHash;
            Get["/UnusedTextStyleSheetByUrlHash"] = UnusedTextStyleSheetByUrlHash;
            Get["/OriginalTextScriptByUrlHash"] = OriginalTextScriptByUrlHash;
            Get["/UnusedTextScriptByUrlHash"] = UnusedTextScriptByUrlHash;
            Get["/FetchCookies"] = FetchCookies;
        }

        private Response FetchCookies(dynamic o) {
            var model = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            // The constant false is passed to FetchCookiesQuery for every request, so no request
            // value can change it.
            return Response.AsJson(ProcessDatabaseSession.Query(new FetchCookiesQuery(false)));
        }

        private Response StylesheetCoverage(dynamic o) {
            var model = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            // Unlike the duplicate-content routes, paging here comes from the request's PageIndex
            // and PageSize.
            return Response.AsJson(ProcessDatabaseSession.Query(new FetchParsedStyleSheetsQuery(model.PageIndex, model.PageSize)));
        }

        private Response ScriptCoverage(dynamic o) {
            var model = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession.Query(new FetchParsedScriptsQuery(model.PageIndex, model.PageSize)));
        }

        private Response ScriptByUrlHash(dynamic o) {
            var model = this.Bind<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            // A single parsed script is found by the hash of its URL, taken from the bound
            // UrlHash.
            return Response.AsJson(ProcessDatabaseSession.Query(new GetParsedScriptQuery(model.UrlHash)));
        }

        private Response StyleSheetByUrlHash(dynamic o) {
            var model = this.Bind<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            return Response.AsJson(ProcessDatabaseSession.Query(new GetParsedStyleSheetQuery(model.UrlHash)));
        }

        private Response OriginalTextStyleSheetByUrlHash(dynamic o) {
            var model = this.Bind<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession.Query(new GetParsedStyleSheetQuery(model.UrlHash));
            // This runs the same query as StyleSheetByUrlHash but returns only OrginalText as
            // plain text, which suits viewing the raw file. The property is read under its own
            // spelling.
            return Response.AsText(result.OrginalText);
        }

        private Response UnusedTextStyleSheetByUrlHash(dynamic o) {
            var model = this.Bind<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession.Query(new GetParsedStyleSheetQuery(model.UrlHash));
            // Returns UnusedText, the counterpart to OrginalText on the same stylesheet result, as
            // plain text.
            return Response.AsText(result.UnusedText);
        }

        private Response OriginalTextScriptByUrlHash(dynamic o) {
            var model = this.Bind<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession.Query(new GetParsedScriptQuery(model.UrlHash));
            // This script route mirrors the stylesheet text routes, returning the text fields of
            // GetParsedScriptQuery's result instead.
            return Response.AsText(result.OrginalText);
        }

        private Response UnusedTextScriptByUrlHash(dynamic o) {
            var model = this.Bind<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var result = ProcessDatabaseSession.Query(new GetParsedScriptQuery(model.UrlHash));
            return Response.AsText(result.UnusedText);
        }
    }
}
