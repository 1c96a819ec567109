/*
 * Exposes per-crawl front-end resource data: cookies, paged lists of parsed stylesheets and
 * scripts, and single scripts or stylesheets looked up by URL hash. Every action follows the same
 * order: bind a request model with GetModel, call GetWebsiteAuditCrawlAndCreateDatabaseSession
 * with its crawl id, then run a query on ProcessDatabaseSession. Paged lists pass through the
 * serializer's InitRanges before JSON output. Single items go through BuildUnusedText, which is
 * also given the logger, the session and the hash. The last four actions return one text field of
 * the item as UTF-8 plain text instead of JSON.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.WebsiteAuditor.Cookies.Query;
using Dalrotix.Core.WebsiteAuditor.Frontend.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Api.Internal
{
    public class WebsiteAuditorReportFrontendController : BaseController
    {
        [HttpGet]
        public IActionResult FetchCookies()
        {
            var model = GetModel<WebsiteAuditCrawlRequest>();
            // The crawl lookup comes before any query because every action in this class then
            // queries ProcessDatabaseSession. Its return value is not used here.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            return Json(ProcessDatabaseSession.Query(new FetchCookiesQuery()));
        }

        [HttpGet]
        public IActionResult StylesheetCoverage()
        {
            var model = GetModel<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);

            // PageIndex and PageSize come straight from the request model, so the client chooses
            // which page of stylesheets comes back.
            var parsedStyleSheets = ProcessDatabaseSession.Query(new FetchParsedStyleSheetsQuery(model.PageIndex,
                model.PageSize));

            // InitRanges runs on the fetched page after the query and before Json. Whatever it
            // prepares on these objects is therefore in place when they are serialized.
            ParsedStyleSheetSerializer.InitRanges(parsedStyleSheets);
            return Json(parsedStyleSheets);
        }

        [HttpGet]
        public IActionResult ScriptCoverage()
        {
            var model = GetModel<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);

            var parsedScripts = ProcessDatabaseSession.Query(new FetchParsedScriptsQuery(model.PageIndex,
                model.PageSize));

            ParsedScriptSerializer.InitRanges(parsedScripts);
            return Json(parsedScripts);
        }

        [HttpGet]
        public IActionResult ScriptByUrlHash()
        {
            // UrlHashRequest supplies both the crawl id used to open the session and the hash that
            // selects one script.
            var model = GetModel<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var parsedScript = ProcessDatabaseSession.Query(new GetParsedScriptQuery(model.UrlHash, Logger));

            // BuildUnusedText receives the session and hash as well as the fetched script. It runs
            // before Json, so the returned object reflects its work.
            ParsedScriptSerializer.BuildUnusedText(Logger, ProcessDatabaseSession, parsedScript, model.UrlHash);

            return Json(parsedScript);
        }

        [HttpGet]
        public IActionResult StyleSheetByUrlHash()
        {
            var model = GetModel<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var parsedStyleSheet = ProcessDatabaseSession.Query(new GetParsedStyleSheetQuery(model.UrlHash, Logger));

            ParsedStyleSheetSerializer.BuildUnusedText(Logger, ProcessDatabaseSession, parsedStyleSheet, model.UrlHash);

            return Json(parsedStyleSheet);
        }

        [HttpGet]
        public IActionResult OriginalTextStyleSheetByUrlHash()
        {
            var model = GetModel<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var parsedStyleSheet = ProcessDatabaseSession.Query(new GetParsedStyleSheetQuery(model.UrlHash, Logger));

            ParsedStyleSheetSerializer.BuildUnusedText(Logger, ProcessDatabaseSession, parsedStyleSheet, model.UrlHash);

            // Returns the stored original text as raw UTF-8 plain text rather than JSON. The steps
            // before it are the same as in StyleSheetByUrlHash.
            return Content(parsedStyleSheet.OrginalText, "text/plain; charset=utf-8");
        }

        [HttpGet]
        public IActionResult UnusedTextStyleSheetByUrlHash()
        {
            var model = GetModel<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var parsedStyleSheet = ProcessDatabaseSession.Query(new GetParsedStyleSheetQuery(model.UrlHash, Logger));

            ParsedStyleSheetSerializer.BuildUnusedText(Logger, ProcessDatabaseSession, parsedStyleSheet, model.UrlHash);

            // UnusedText is read only after BuildUnusedText has run on this same object.
            return Content(parsedStyleSheet.UnusedText, "text/plain; charset=utf-8");
        }

        [HttpGet]
        public IActionResult OriginalTextScriptByUrlHash()
        {
            var model = GetModel<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var parsedScript = ProcessDatabaseSession.Query(new GetParsedScriptQuery(model.UrlHash, Logger));

            ParsedScriptSerializer.BuildUnusedText(Logger, ProcessDatabaseSession, parsedScript, model.UrlHash);

            return Content(parsedScript.OrginalText, "text/plain; charset=utf-8");
        }

        [HttpGet]
        public IActionResult UnusedTextScriptByUrlHash()
        {
            var model = GetModel<UrlHashRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);
            var parsedScript = ProcessDatabaseSession.Query(new GetParsedScriptQuery(model.UrlHash, Logger));
            ParsedScriptSerializer.BuildUnusedText(Logger, ProcessDatabaseSession, parsedScript, model.UrlHash);

            return Content(parsedScript.UnusedText, "text/plain; charset=utf-8");
        }
    }
}
