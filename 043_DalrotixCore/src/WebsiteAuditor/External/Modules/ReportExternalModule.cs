/*
 * Exposes five GET endpoints that return chart aggregates about the external URLs of one website
 * audit crawl, serialized as JSON. Every handler follows the same path: bind a
 * WebsiteAuditCrawlRequest from the request, pass its WebsiteAuditCrawlId to
 * GetWebsiteAuditCrawlAndCreateDatabaseSession, then run one argument-free aggregate query on
 * ProcessDatabaseSession. The crawl id is the only per-request input, and the query objects carry
 * none, so which crawl a query reads depends on that preceding call.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.WebsiteAuditor.External.Modules
{
    internal class ReportExternalModule : BaseModule
    {
        private Application _application;

        /// <summary>
        /// Records the "External URLs Report" user event each time the module is constructed, then
        /// maps each route path to its handler; the route parameter object each handler receives is
        /// never read.
        /// </summary>
        public ReportExternalModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
          : base(mainDatabaseSession, logger, "WebsiteAuditorReportExternal")
        {
            _application = application;
            _application.AddUniqueUserEvent("External URLs Report");
            Get["/FetchCrawlStatusByDepthAggregate"] = FetchCrawlStatusByDepthAggregate;
            Get["/FetchHttpStatusAggregate"] = FetchHttpStatusAggregate;
            Get["/FetchProtocolAggregate"] = FetchProtocolAggregate;
            Get["/FetchContentTypeAggregateQuery"] = FetchContentTypeAggregateQuery;
            Get["/FetchUrlTypeAggregate"] = FetchUrlTypeAggregate;
        }

        private Response FetchProtocolAggregate(object o)
        {
            // Bind builds the request model from the incoming request data, and
            // WebsiteAuditCrawlId is the only value any handler takes from it.
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            // The returned crawl is discarded here, so the call is made only for its effect, and
            // it comes before ProcessDatabaseSession is queried; every handler in this module
            // keeps that order.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new ProtocolAggregateExternalQuery()));
        }

        private Response FetchCrawlStatusByDepthAggregate(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchExternalCrawlStatusByDepthAggregateQuery()));
        }

        private Response FetchHttpStatusAggregate(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new HttpStatusAggregateExternalQuery()));
        }

        private Response FetchContentTypeAggregateQuery(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            this.GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            // Same flow as the other handlers, split into separate query, result and response
            // steps.
            var query = new FetchExternalContentTypeAggregateQuery();

            var results = ProcessDatabaseSession.Query(query);

            return Response.AsJson(results);
        }

        private Response FetchUrlTypeAggregate(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new UrlTypeAggregateQuery()));
        }
    }
}
