/*
 * Nancy module that passes the name "WebsiteAuditorReportCrawl" to BaseModule and exposes GET
 * routes returning crawl-level aggregates for one website audit crawl. Each handler reads a
 * WebsiteAuditCrawlId from the bound request, calls GetWebsiteAuditCrawlAndCreateDatabaseSession
 * with it, and then runs a single query object through ProcessDatabaseSession, returning the
 * result as JSON. The session call must come before ProcessDatabaseSession is used. Route names do
 * not always match the query class they run: FetchHttpStatusAggregate runs
 * HttpStatusAggregateAllQuery, for example. No usage events are recorded here.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.Core.WebsiteAuditor.GapAnalysis.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.Wappalyzer.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Modules
{
    internal class ReportCrawlModule : BaseModule
    {
        /// <summary>
        /// Routes are registered in the constructor. The FetchContentTypeAggregateQuery path keeps
        /// the word Query in its URL, so clients must call it by that exact name.
        /// </summary>
        public ReportCrawlModule(MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "WebsiteAuditorReportCrawl")
        {
            Get["/FetchCrawlStatusByDepthAggregate"] = FetchCrawlStatusByDepthAggregate;
            Get["/FetchUrlTypeByDepthAggregate"] = FetchUrlTypeByDepthAggregate;
            Get["/FetchHttpStatusAggregate"] = FetchHttpStatusAggregate;
            Get["/FetchCrawlSourceAggregate"] = FetchCrawlSourceAggregate;
            Get["/FetchContentTypeAggregateQuery"] = FetchContentTypeAggregateQuery;
            Get["/FetchProtocolAggregate"] = FetchProtocolAggregate;
            Get["/UrlGapsAggregateCount"] = UrlGapsAggregateCount;
            Get["/FetchUrlTypeAggregate"] = FetchUrlTypeAggregate;

            Get["/GetWebsiteAuditApplicationList"] = GetWebsiteAuditApplicationList;
        }

        /// <summary>
        /// The only public handler, and the only one that binds a DuplicateResourceRequest. Of that
        /// request only WebsiteAuditCrawlId is used, so its other fields have no effect on the
        /// result.
        /// </summary>
        public Response GetWebsiteAuditApplicationList(dynamic o)
        {
            var request = this.Bind<DuplicateResourceRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchWebsiteAuditApplicationListQuery()));
        }

        /// <summary>
        /// Runs a query from the GapAnalysis namespace against the crawl's own database, like the
        /// crawl aggregates.
        /// </summary>
        private Response UrlGapsAggregateCount(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new UrlGapsAggregateCountQuery()));
        }

        /// <summary>
        /// The route name drops the "All" found in the query class
        /// FetchAllCrawlStatusByDepthAggregateQuery.
        /// </summary>
        private Response FetchCrawlStatusByDepthAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchAllCrawlStatusByDepthAggregateQuery()));
        }

        private Response FetchUrlTypeByDepthAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new UrlTypeByDepthAggregateQuery()));
        }

        /// <summary>
        /// Runs HttpStatusAggregateAllQuery; the route name omits "All".
        /// </summary>
        private Response FetchHttpStatusAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new HttpStatusAggregateAllQuery()));
        }

        /// <summary>
        /// Runs CrawlSourceAggregateAllQuery; the route name omits "All".
        /// </summary>
        private Response FetchCrawlSourceAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new CrawlSourceAggregateAllQuery()));
        }

        /// <summary>
        /// The by-depth breakdown of URL types is served separately by
        /// FetchUrlTypeByDepthAggregate.
        /// </summary>
        private Response FetchUrlTypeAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new UrlTypeAggregateQuery()));
        }

        /// <summary>
        /// Runs ProtocolAggregateAllQuery; the route name omits "All".
        /// </summary>
        private Response FetchProtocolAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new ProtocolAggregateAllQuery()));
        }

        /// <summary>
        /// Runs FetchAllContentTypeAggregateQuery; the handler's name is also its route path.
        /// </summary>
        private Response FetchContentTypeAggregateQuery(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchAllContentTypeAggregateQuery()));
        }
    }
}
