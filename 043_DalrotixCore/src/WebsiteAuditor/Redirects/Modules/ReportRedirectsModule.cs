/*
 * Serves three GET endpoints that return aggregate redirect figures for one website audit crawl as
 * JSON. Each handler follows the same steps. It binds a WebsiteAuditCrawlRequest, calls
 * GetWebsiteAuditCrawlAndCreateDatabaseSession with its WebsiteAuditCrawlId, runs a single
 * aggregate query on ProcessDatabaseSession and serializes what comes back. The query reads
 * ProcessDatabaseSession, so the session call has to come first in every handler.
 */
using Nancy.ModelBinding;
using Dalrotix.Core.Logging;
using Nancy;
using Dalrotix.Core.Data;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Redirects.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Redirects.Modules
{
    internal class ReportRedirectsModule : BaseModule
    {
        private Application _application;

        public ReportRedirectsModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger)
            : base(mainDatabaseSession, logger, "WebsiteAuditorReportRedirects")
        {
            _application = application;

            // The event is recorded once, when the module is constructed, not on each request.
            _application.AddUniqueUserEvent("Redirects Report");

            // Route paths are relative to the module path "WebsiteAuditorReportRedirects" given to
            // the base constructor.
            Get["/FetchRedirectsByDepthAggregate"] = FetchRedirectsByDepthAggregate;
            Get["/FetchHttpStatusAggregate"] = FetchHttpStatusAggregate;
            Get["/FetchCrawlSourceAggregate"] = FetchCrawlSourceAggregate;
        }

        private Response FetchRedirectsByDepthAggregate(dynamic o)
        {
            // Only WebsiteAuditCrawlId is read from the bound request; it picks which crawl's data
            // is queried.
            WebsiteAuditCrawlRequest request = this.Bind();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var statuses = ProcessDatabaseSession.Query(new RedirectByDepthAggregateQuery());

            return Response.AsJson(statuses);
        }

        private Response FetchHttpStatusAggregate(dynamic o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var statuses = ProcessDatabaseSession.Query(new RedirectsHttpStatusAggregateQuery());

            return Response.AsJson(statuses);
        }

        private Response FetchCrawlSourceAggregate(dynamic o)
        {
            WebsiteAuditCrawlRequest request = this.Bind();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var statuses = ProcessDatabaseSession.Query(new RedirectsCrawlSourceAggregateQuery());

            return Response.AsJson(statuses);
        }
    }
}
