/*
 * Serves indexability reports for a crawl, covering canonical, noindex, disallowed and overall
 * indexation status, either as totals or broken down by depth. Each action only builds a new query
 * with no arguments and returns what the base controller's GetWebsiteAuditCrawlRequestQueryAsync
 * makes of it. No request data is read in this class.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

namespace Dalrotix.Core.Api.Internal
{
    public class WebsiteAuditorReportIndexationController :
        BaseController
    {
        [HttpGet]
        public IActionResult FetchCanonicalStatusAggregate()
        {
            // No arguments are passed to the query here. A new by-depth or aggregate report fits
            // the same shape: another one-line action with its own query type.
            return GetWebsiteAuditCrawlRequestQueryAsync(new FetchCanonicalStatusAggregateQuery());
        }

        [HttpGet]
        public IActionResult FetchIndexationStatusByDepth()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new FetchIndexationStatusByDepthQuery());
        }

        [HttpGet]
        public IActionResult FetchCanonicalByDepth()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new FetchCanonicalByDepthQuery());
        }

        [HttpGet]
        public IActionResult FetchNoindexByDepth()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new FetchNoindexByDepthQuery());
        }

        [HttpGet]
        public IActionResult FetchDisallowedByDepth()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new FetchDisallowedByDepthQuery());
        }

        [HttpGet]
        public IActionResult FetchIndexableAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new FetchIndexableAggregateQuery());
        }

        [HttpGet]
        public IActionResult FetchIndexationStatusAggregate()
        {
            return GetWebsiteAuditCrawlRequestQueryAsync(new FetchIndexationStatusAggregateQuery());
        }
    }
}
