/*
 * Nancy module that passes the name "WebsiteAuditorReportContent" to BaseModule and serves GET
 * routes for content and search-traffic report charts. Every handler follows the same three steps:
 * bind a WebsiteAuditCrawlRequest from the request, pass its WebsiteAuditCrawlId to
 * GetWebsiteAuditCrawlAndCreateDatabaseSession, then run a single query object through
 * ProcessDatabaseSession and return the result as JSON. The session call always comes before
 * ProcessDatabaseSession is read, and that order has to be kept in any new handler. Two handlers
 * also record a usage event through the Application instance before doing anything else.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Nancy.Queries;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Content.Queries;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.SearchTraffic;

namespace Dalrotix.Core.WebsiteAuditor.Content.Modules
{
    internal class ReportContentModule : BaseModule
    {
        /// <summary>
        /// Used only to record usage events; it plays no part in any query.
        /// </summary>
        private Application _application;

        /// <summary>
        /// Each route path maps to the private handler of the same name.
        /// </summary>
        public ReportContentModule(Application application,  MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "WebsiteAuditorReportContent")
        {
            _application = application;
            Get["/SentimentAggregate"] = SentimentAggregate;
            Get["/ReadabilityAggregate"] = ReadabilityAggregate;

            Get["/OrganicVisitsPercentile"] = OrganicVisitsPercentile;
            Get["/HtmlOrganicVisitsIndexableAggregate"] = HtmlOrganicVisitsIndexableAggregate;
            Get["/HtmlOrganicVisitsNotIndexableAggregate"] = HtmlOrganicVisitsNotIndexableAggregate;
            Get["/HtmlOrganicVisitsAggregate"] = HtmlOrganicVisitsAggregate;

            Get["/DwellTimeAggregate"] = DwellTimeAggregate;
        }

        private Response ReadabilityAggregate(dynamic o)
        {
            // The event is recorded before binding, so it is logged even if a later step throws.
            _application.AddUniqueUserEvent("Onpage Report");

            // Only WebsiteAuditCrawlId is read from the bound request.
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new ReadabilityAggregateQuery()));
        }
        
        /// <summary>
        /// Same bind, session, query and JSON pattern as the other handlers, but no usage event is
        /// recorded.
        /// </summary>
        private Response OrganicVisitsPercentile(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new OrganicVisitsPercentileQuery()));
        }
        
        private Response HtmlOrganicVisitsIndexableAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new HtmlOrganicVisitsIndexableAggregateQuery()));
        }
        
        private Response HtmlOrganicVisitsNotIndexableAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new HtmlOrganicVisitsNotIndexableAggregateQuery()));
        }

        /// <summary>
        /// Served by the same route table as ReadabilityAggregate but records no "Onpage Report"
        /// event of its own.
        /// </summary>
        private Response SentimentAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new SentimentAggregateQuery()));
        }

        private Response HtmlOrganicVisitsAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new HtmlOrganicVisitsAggregateQuery()));
        }

        /// <summary>
        /// The only handler in this module that records the "Search Traffic Report" event.
        /// </summary>
        private Response DwellTimeAggregate(dynamic o)
        {
            _application.AddUniqueUserEvent("Search Traffic Report");

            var request = this.Bind<WebsiteAuditCrawlRequest>();

            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            return Response.AsJson(ProcessDatabaseSession.Query(new DwellTimeAggregateQuery()));
        }
    }
}
