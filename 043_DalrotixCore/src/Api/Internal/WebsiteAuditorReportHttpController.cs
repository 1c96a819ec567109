/*
 * Returns counts of HTTP status codes for the internal URLs and for the external URLs of one
 * crawl, as JSON. The crawl id from the request model is used both to open the database session
 * and as the query's argument.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.WebsiteAuditor.Http.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Api.Internal
{
    public class WebsiteAuditorReportHttpController : BaseController
    {
        [HttpGet]
        public IActionResult InternalHttpStatusCodesAggregateCount()
        {
            var model = GetModel<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);

            return Json(
                ProcessDatabaseSession.Query(
                    new Dalrotix.Core.WebsiteAuditor.Http.Queries.InternalHttpStatusCodesAggregateCountQuery(
                        model.WebsiteAuditCrawlId)));
        }

        [HttpGet]
        public IActionResult ExternalHttpStatusCodesAggregateCount()
        {
            var model = GetModel<WebsiteAuditCrawlRequest>();
            // This follows the same order as the internal action: the session is set up first,
            // then the query runs on ProcessDatabaseSession.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);

            return Json(
                ProcessDatabaseSession.Query(
                    new Dalrotix.Core.WebsiteAuditor.Http.Queries.ExternalHttpStatusCodesAggregateCountQuery(
                        model.WebsiteAuditCrawlId)));
        }
    }
}
