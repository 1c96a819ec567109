/*
 * Serves JSON aggregates and path listings about the internal URLs of one website audit crawl over
 * eight GET routes. Each handler binds a WebsiteAuditCrawlRequest, hands its WebsiteAuditCrawlId
 * to GetWebsiteAuditCrawlAndCreateDatabaseSession, and only then runs a query on
 * ProcessDatabaseSession, whose result goes straight to Response.AsJson. Most queries take no
 * arguments; the folder and file path listings are the exceptions, and they use the crawl object
 * returned by that call for its Id.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.Core.WebsiteAuditor.Internal.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.WebsiteAuditor.Internal.Modules
{
    internal class ReportInternalModule : BaseModule
    {
        /// <summary>
        /// Kept so the constructor can record the usage event; no handler reads it.
        /// </summary>
        private readonly Application _application;

        /// <summary>
        /// Records the "Internal URLs Report" user event on every construction, then maps each
        /// route path to its handler; the object parameter each handler receives is never read.
        /// </summary>
        public ReportInternalModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "WebsiteAuditorReportInternal")
        {
            _application = application;
            _application.AddUniqueUserEvent("Internal URLs Report");
            Get["/FetchCrawlStatusByDepthAggregate"] = FetchCrawlStatusByDepthAggregate;
            Get["/FetchHttpStatusAggregate"] = FetchHttpStatusAggregate;
            Get["/FetchCrawlSourceAggregate"] = FetchCrawlSourceAggregate;
            Get["/FetchFolderPaths"] = FetchFolderPaths;
            Get["/FetchFilePaths"] = FetchFilePaths;
            Get["/FetchProtocolAggregate"] = FetchProtocolAggregate;
            Get["/PaginationAggregate"] = PaginationAggregate;
            Get["/FetchContentTypeAggregateQuery"] = FetchContentTypeAggregateQuery;
        }

        private Response FetchProtocolAggregate(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            // The return value is ignored, but the call still comes before the query, as it does
            // in every handler here.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new ProtocolAggregateInternalQuery()));
        }

        private Response FetchCrawlStatusByDepthAggregate(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new FetchInternalCrawlStatusByDepthAggregateQuery()));
        }

        private Response FetchHttpStatusAggregate(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new HttpStatusAggregateInternalQuery()));
        }

        private Response FetchCrawlSourceAggregate(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new CrawlSourceAggregateInternalQuery()));
        }

        private Response FetchFolderPaths(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            // This handler keeps the returned crawl because FolderPathsQuery is built from its Id
            // rather than from the bound request id.
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            // The arguments 1 and 250 are constants, so no request value can change them; only the
            // crawl Id varies between requests.
            return Response.AsJson(ProcessDatabaseSession.Query(new FolderPathsQuery(websiteAuditCrawl.Id, 1, 250)));
        }

        private Response FetchFilePaths(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            // Built the same way as FetchFolderPaths, with the crawl Id and the same constant
            // arguments 1 and 250, but against FilePathsQuery.
            return Response.AsJson(ProcessDatabaseSession.Query(new FilePathsQuery(websiteAuditCrawl.Id, 1, 250)));
        }

        private Response PaginationAggregate(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            // Like the other aggregate handlers, the query gets no crawl id and relies on the
            // session prepared by the preceding call.
            return Response.AsJson(ProcessDatabaseSession.Query(new PaginationAggregateQuery()));
        }

        private Response FetchContentTypeAggregateQuery(object o)
        {
            var websiteAuditCrawlRequest = this.Bind<WebsiteAuditCrawlRequest>();
            GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);

            // Same flow as the other handlers, split into separate query, result and response
            // steps.
            var query = new FetchInternalContentTypeAggregateQuery();

            var results = ProcessDatabaseSession.Query(query);

            return Response.AsJson(results);
        }
    }
}
