/*
 * Serves GET /HasSecurityIssues for website auditor security reports. The request is bound to a
 * crawl id, and the crawl's process database session is opened for it. The session answers whether
 * any URL resource there has security issues, and the bool is returned as JSON. The JSON length
 * limit is raised to int.MaxValue in the constructor.
 */
using Nancy;
using Nancy.Json;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Events;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Website.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    internal class SecurityModule : BaseModule
    {
        public SecurityModule(MainDatabaseSession mainDatabaseSession, ILogger logger) : base(mainDatabaseSession, logger, "WebsiteAuditorSecurityReport")
        {
            JsonSettings.MaxJsonLength = int.MaxValue;

            Get["/HasSecurityIssues"] = HasSecurityIssues;
        }

        public Response HasSecurityIssues(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();

            // Must run before ProcessDatabaseSession is queried on the next line; the crawl it
            // returns is not used here.
            GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var result = ProcessDatabaseSession.Query(new HasUrlsWithSecurityIssuesQuery());

            return Response.AsJson(result);
        }
    }
}
