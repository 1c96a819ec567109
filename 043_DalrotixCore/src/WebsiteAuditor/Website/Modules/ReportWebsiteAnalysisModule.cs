/*
 * Serves GET /GetWebsiteAnalysis. It binds the request to a crawl id, loads that crawl and opens
 * its process database session. It then runs GetWebsiteAnalysisQuery for the crawl's id in that
 * session and returns the result as JSON. The crawl must be loaded first, since both the session
 * and the query id come from it.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Events;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Website.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Website.Modules
{
    internal class ReportWebsiteAnalysisModule : BaseModule
    {
        public ReportWebsiteAnalysisModule(MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "WebsiteAuditorReportWebsiteAnalysis")
        {
            Get["/GetWebsiteAnalysis"] = GetWebsiteAnalysis;
        }

        private Response GetWebsiteAnalysis(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            // The returned crawl supplies the id for the query, and the call also sets up the
            // ProcessDatabaseSession used next.
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            
            var websiteAnalysis = ProcessDatabaseSession.Query(new GetWebsiteAnalysisQuery(websiteAuditCrawl.Id));

            return Response.AsJson(websiteAnalysis);
        }
    }
}
