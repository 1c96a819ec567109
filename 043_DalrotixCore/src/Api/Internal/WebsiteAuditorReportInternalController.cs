/*
 * Reports on the internal URLs of a crawl. Most actions pass a new query with no arguments to the
 * base controller's GetWebsiteAuditCrawlRequestQueryAsync, just as the external report controller
 * does with its own query types. The folder and file path actions instead bind the request model,
 * load the crawl and open its session. They then query ProcessDatabaseSession directly with the
 * crawl's id.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.Core.WebsiteAuditor.Internal.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Api.Internal
{
    public class WebsiteAuditorReportInternalController : BaseController
    {
        [HttpGet]
        public IActionResult FetchProtocolAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new ProtocolAggregateInternalQuery());
        }

        [HttpGet]
        public IActionResult FetchCrawlStatusByDepthAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new FetchInternalCrawlStatusByDepthAggregateQuery());
        }

        [HttpGet]
        public IActionResult FetchHttpStatusAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new HttpStatusAggregateInternalQuery());
        }

        [HttpGet]
        public IActionResult FetchCrawlSourceAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new CrawlSourceAggregateInternalQuery());
        }

        [HttpGet]
        public IActionResult FetchFolderPaths()
        {
            var model = GetModel<WebsiteAuditCrawlRequest>();

            // The returned crawl is kept because its Id, not the raw id from the request, is what
            // the query receives.
            var websiteAuditCrawl =
                GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);

            return Json(
                ProcessDatabaseSession.Query(new FolderPathsQuery(
                    websiteAuditCrawl.Id,
                    1,
                    250)));
        }

        [HttpGet]
        public IActionResult FetchFilePaths()
        {
            var model = GetModel<WebsiteAuditCrawlRequest>();

            var websiteAuditCrawl =
                GetWebsiteAuditCrawlAndCreateDatabaseSession(model.WebsiteAuditCrawlId);

            return Json(
                ProcessDatabaseSession.Query(new FilePathsQuery(
                    websiteAuditCrawl.Id,
                    1,
                    250)));
        }

        [HttpGet]
        public IActionResult PaginationAggregate()
        {
            // Like the aggregates above, pagination data goes through the shared helper, and this
            // action does no request handling of its own.
            return GetWebsiteAuditCrawlRequestQueryAsync(new PaginationAggregateQuery());
        }

        [HttpGet]
        public IActionResult FetchContentTypeAggregateQuery()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new FetchInternalContentTypeAggregateQuery());
        }
    }
}
