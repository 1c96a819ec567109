/*
 * Serves two JSON reports for one website audit crawl: counts of HTTP status codes for internal
 * URLs and for external URLs. Both handlers follow the same path: they bind the same request
 * model, prepare the crawl's database session through the base module, run one aggregate query
 * against ProcessDatabaseSession and return the rows as JSON. The two handlers differ only in the
 * query class they run.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.Http.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Http
{
    internal class HttpModule : BaseModule
    {
        public HttpModule(MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "WebsiteAuditorReportHttp")
        {
            this.Get["/InternalHttpStatusCodesAggregateCount"] = InternalHttpStatusCodesAggregateCount;
            this.Get["/ExternalHttpStatusCodesAggregateCount"] = ExternalHttpStatusCodesAggregateCount;
        }

        private Response InternalHttpStatusCodesAggregateCount(dynamic o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();

            // This must run before the query below. It is given the same crawl id, and
            // ProcessDatabaseSession is read right after it.
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            var httpStatusCodesAggregateCount = this.ProcessDatabaseSession.Query<IEnumerable<PropertyCountItem>>(new InternalHttpStatusCodesAggregateCountQuery(websiteAuditCrawlRequest.WebsiteAuditCrawlId));

            return this.Response.AsJson(httpStatusCodesAggregateCount);
        }

        private Response ExternalHttpStatusCodesAggregateCount(dynamic o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();

            // This uses the same order as the internal handler: prepare the session for this crawl
            // id first, then query it.
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            var httpStatusCodesAggregateCount = this.ProcessDatabaseSession.Query<IEnumerable<PropertyCountItem>>(new ExternalHttpStatusCodesAggregateCountQuery(websiteAuditCrawlRequest.WebsiteAuditCrawlId));

            return this.Response.AsJson(httpStatusCodesAggregateCount);
        }
    }
}
