/*
 * Nancy module that handles POST /Query and passes WebsiteAuditorReportQuery to its base module.
 * It binds the request body to a QueryRequest, prepares the database session for the given crawl,
 * runs the request's SQL through QueryBuilder, and returns the results as a JSON table.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Data.Models;

namespace Dalrotix.Core.Data.Modules
{
    internal class ReportQueryModule : BaseModule
    {
        public ReportQueryModule(MainDatabaseSession mainDatabaseSession, ILogger logger)
         : base(mainDatabaseSession, logger, "WebsiteAuditorReportQuery")
        {
            this.Post["/Query"] = Query;            
        }

        private Response Query(dynamic o)
        {
            var request = this.Bind<QueryRequest>();
             // This runs first, with the crawl id taken from the request, and only then is
             // ProcessDatabaseSession read on the next line.
             GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            var queryResults = QueryBuilder.Query(ProcessDatabaseSession, request.Sql);
            return Response.AsJson(QueryResultsTable.Build(queryResults));   
        }    
    }
}
