/*
 * Nancy module that serves seven GET endpoints, each returning one aggregate or per-depth
 * breakdown from a website audit crawl's indexation data as JSON. Every handler follows the same
 * steps. It binds a WebsiteAuditCrawlRequest from the request, calls the base class's
 * GetWebsiteAuditCrawlAndCreateDatabaseSession with that crawl id, and runs one parameterless
 * query on ProcessDatabaseSession. The order matters because the queries take no crawl id
 * themselves: the crawl is selected only through the earlier session call.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.Indexability.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Models;
using Nancy;
using Nancy.ModelBinding;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Modules
{
    internal class ReportIndexationModule : BaseModule
    {
        private readonly Application _application;

        /// <summary>
        /// The module name string goes to BaseModule together with the shared database session and
        /// logger.
        /// </summary>
        public ReportIndexationModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "WebsiteAuditorReportIndexation")
        {
            _application = application;

            // Records the "Indexation Report" user event every time the module is constructed,
            // before any route runs.
            _application.AddUniqueUserEvent("Indexation Report");

            // Each route path matches the handler of the same name; the handlers differ only in
            // the query object they run.
            Get["/FetchIndexationStatusAggregate"] = FetchIndexationStatusAggregate;
            Get["/FetchIndexableAggregate"] = FetchIndexableAggregate;
            Get["/FetchCanonicalStatusAggregate"] = FetchCanonicalStatusAggregate;
            Get["/FetchIndexationStatusByDepth"] = FetchIndexationStatusByDepth;
            Get["/FetchCanonicalByDepth"] = FetchCanonicalByDepth;
            Get["/FetchNoindexByDepth"] = FetchNoindexByDepth;
            Get["/FetchDisallowedByDepth"] = FetchDisallowedByDepth;
        }

        /// <summary>
        /// The dynamic route argument is not read; the crawl id comes only from model binding.
        /// </summary>
        private Response FetchCanonicalStatusAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            // The return value is discarded; the call matters for the ProcessDatabaseSession it
            // prepares for the next line.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchCanonicalStatusAggregateQuery()));
        }

        /// <summary>
        /// Per-depth variant; same bind, then session, then query order as the aggregate handlers.
        /// </summary>
        private Response FetchIndexationStatusByDepth(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchIndexationStatusByDepthQuery()));
        }

        private Response FetchCanonicalByDepth(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchCanonicalByDepthQuery()));
        }

        private Response FetchNoindexByDepth(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchNoindexByDepthQuery()));
        }

        /// <summary>
        /// Per-depth counts for the disallowed query, built the same way as the other depth
        /// handlers.
        /// </summary>
        private Response FetchDisallowedByDepth(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchDisallowedByDepthQuery()));
        }

        private Response FetchIndexableAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchIndexableAggregateQuery()));
        }

        /// <summary>
        /// Aggregate indexation status for the bound crawl, serialised straight to JSON.
        /// </summary>
        private Response FetchIndexationStatusAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchIndexationStatusAggregateQuery()));
        }
    }
}
