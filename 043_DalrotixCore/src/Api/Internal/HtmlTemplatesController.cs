/*
 * Exposes HTML template operations for a website audit crawl as JSON endpoints: listing, fetching
 * one, renaming and merging. Each action first calls GetWebsiteAuditCrawlAndCreateDatabaseSession
 * with the crawl id from its request, and only then queries or commands ProcessDatabaseSession.
 * Renaming also writes the new name to MainDatabaseSession, keyed by the crawl's host, so that
 * name is stored outside the crawl's own session.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.HtmlTemplates.Queries;
using Dalrotix.Core.HtmlTemplates.Models;
using Dalrotix.Core.HtmlTemplates.Commands;
using Dalrotix.Common.Uris;

namespace Dalrotix.Core.Api.Internal
{
    public class HtmlTemplatesController : BaseController
    {
        [HttpGet]
        public IActionResult FetchTemplates()
        {
            var request = GetModel<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);

            // The crawl itself is not needed here, so the return value of the previous call is
            // ignored.
            var htmlTemplates = ProcessDatabaseSession.Query(new FetchTop100HtmlTemplatesQuery());

            return Json(htmlTemplates);
        }

        [HttpGet]
        public IActionResult GetHtmlTemplate()
        {
            HtmlTemplateRequest request = GetModel<HtmlTemplateRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);

            // The template is picked by TemplateNumber, while the rename command for the process
            // session uses request.Id.
            var htmlTemplate = ProcessDatabaseSession.Query(new GetHtmlTemplateQuery(request.TemplateNumber));

            return Json(htmlTemplate);
        }

        [HttpPost]
        public IActionResult UpdateTemplateName([FromBody] UpdateNameRequest request)
        {
            // The crawl is kept because its Url supplies the host for the second write below.
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);

            // update the processdatabase
            ProcessDatabaseSession.ExecuteCommand(new UpdateHtmlTemplateNameCommand(request.Id, request.Name));

            // also, update the application database - get website host from crawl
            var websiteHost = UriHelper.TryCreate(websiteAuditCrawl.Url).Host;
            // This write is keyed by TemplateNumber and host, not by the process-session Id used
            // above.
            MainDatabaseSession.ExecuteCommand(new InsertOrUpdateWebsiteHtmlTemplateCommand(request.TemplateNumber, websiteHost, request.Name));

            // Returns true once both commands have run, with no result from either.
            return Json(true);
        }

        [HttpPost]
        public IActionResult MergeHtmlTemplates([FromBody] MergeHtmlTemplateRequest request)
        {
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId, false);
            // Passes both template ids straight to the command, which decides how the merge is
            // done.
            ProcessDatabaseSession.ExecuteCommand(new MergeHtmlTemplatesCommand(request.HtmlTemplateId, request.MergeHtmlTemplateId));
            return Json(true);
        }
    }
}
