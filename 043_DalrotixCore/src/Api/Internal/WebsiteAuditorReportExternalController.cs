/*
 * Serves aggregate figures about the external URLs of a website audit crawl. Each GET action
 * builds a new query object with no arguments, passes it to the base controller's
 * GetWebsiteAuditCrawlRequestQueryAsync and returns whatever result that call produces.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;

namespace Dalrotix.Core.Api.Internal
{
    public class WebsiteAuditorReportExternalController : BaseController
    {
        [HttpGet]
        public IActionResult FetchProtocolAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new ProtocolAggregateExternalQuery());
        }

        [HttpGet]
        public IActionResult FetchCrawlStatusByDepthAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new FetchExternalCrawlStatusByDepthAggregateQuery());
        }

        [HttpGet]
        public IActionResult FetchHttpStatusAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new HttpStatusAggregateExternalQuery());
        }

        [HttpGet]
        public IActionResult FetchContentTypeAggregateQuery()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new FetchExternalContentTypeAggregateQuery());
        }

        [HttpGet]
        public IActionResult FetchUrlTypeAggregate()
        {
            // The query is built with no constructor arguments, and nothing in this action reads
            // the request. Any crawl selection therefore has to come from the base helper.
            return GetWebsiteAuditCrawlRequestQueryAsync(new UrlTypeAggregateQuery());
        }
    }
}
