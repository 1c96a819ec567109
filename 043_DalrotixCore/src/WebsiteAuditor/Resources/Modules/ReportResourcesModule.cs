/*
 * Serves the JSON data behind the page-resources report: one GET route per table or chart, all
 * relative to the module path passed to the base. Every handler follows the same steps. It binds a
 * request that carries WebsiteAuditCrawlId, calls GetWebsiteAuditCrawlAndCreateDatabaseSession for
 * that id, and only then runs its query on ProcessDatabaseSession. The five aggregate queries take
 * no arguments, so the crawl they cover comes only from that session. The two per-URL queries also
 * take a UrlHash, and the insecure-resources query also takes a flag from the crawl's settings.
 */
using System.Collections.Generic;
using Dapper;
using Nancy.ModelBinding;
using Dalrotix.Common.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.Reports.Table;
using Dalrotix.Core.WebsiteAuditor.Charts.UI;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.Core.WebsiteAuditor.Helpers;
using Dalrotix.Core.WebsiteAuditor.Issues.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.Core.WebsiteAuditor.Resources.UI;

namespace Dalrotix.Core.WebsiteAuditor.Resources.Modules
{
    internal class ReportResourcesModule : BaseModule
    {
        private Application _application;
		
        public ReportResourcesModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger) : base(
            mainDatabaseSession, logger, nameof(WebsiteAuditorReportResources))
        {
            _application = application;
			// The usage event is recorded each time this module is constructed, before any route
			// runs.
			_application.AddUniqueUserEvent("Page Resources Report");
			
            // The dynamic route argument carries route captures, which no handler reads; all input
            // comes from Bind on the request.
            Get["/ResourcesForUrl"] = o => ResourcesForUrl(o);
            Get["/FetchCrawlStatusByDepthAggregate"] = o => FetchCrawlStatusByDepthAggregate(o);
            Get["/FetchHttpStatusAggregate"] = o => FetchHttpStatusAggregate(o);
            Get["/FetchCrawlSourceAggregate"] = o => FetchCrawlSourceAggregate(o);
			Get["/FetchProtocolAggregate"] = o => FetchProtocolAggregate(o);
            // The path keeps the Query suffix, so clients must call it exactly as spelled here.
            Get["/FetchContentTypeAggregateQuery"] = o => FetchContentTypeAggregateQuery(o);
            Get["/InsecureResourcesForUrl"] = o => InsecureResourcesForUrl(o);
        }

        /// <summary>
        /// Binds a UrlHashRequest for both the crawl id and the hash of the page whose resources
        /// are listed.
        /// </summary>
        global::Nancy.Response ResourcesForUrl(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();
            // This call must come first, because the query below runs on ProcessDatabaseSession.
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var query = new FetchResourcesForUrlQuery(request.UrlHash);
            List<FetchResourcesForUrlQuery.Resource> content = ProcessDatabaseSession.Query(query);

            // The list is serialized as a JSON array, so a page with no resources gives an empty
            // array.
            return Response.AsJson(content);
        }
        
      
        /// <summary>
        /// Unlike the other handlers, this one reads the returned crawl: its DoResourceAnalysis
        /// setting is handed to the query, so the same URL can give different results for crawls
        /// with different settings.
        /// </summary>
        global::Nancy.Response InsecureResourcesForUrl(dynamic o)
        {
            var request = this.Bind<UrlHashRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var query = new FetchInsecureResourcesByUrlIdQuery(request.UrlHash, websiteAuditCrawl.Settings.DoResourceAnalysis);
            List<FetchInsecureResourcesByUrlIdQuery.Resource> content = ProcessDatabaseSession.Query(query);

            return Response.AsJson(content);
        }
        
				
        /// <summary>
        /// Protocol breakdown for the crawl's resources; the query has no parameters and depends
        /// wholly on the session opened for the bound crawl id.
        /// </summary>
        private global::Nancy.Response FetchProtocolAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var query = new ProtocolAggregateResourceQuery();
            var content = ProcessDatabaseSession.Query(query);

            return Response.AsJson(content);
        }
        
        /// <summary>
        /// Resource crawl status grouped by depth, scoped only by the session set up for the bound
        /// crawl.
        /// </summary>
        global::Nancy.Response FetchCrawlStatusByDepthAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var query = new FetchResourceCrawlStatusByDepthAggregateQuery();
            var content = ProcessDatabaseSession.Query(query);

            return Response.AsJson(content);
        }

        /// <summary>
        /// HTTP status breakdown of resources, scoped like the other aggregates by the crawl
        /// session alone.
        /// </summary>
        global::Nancy.Response FetchHttpStatusAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var query = new HttpStatusAggregateResourceQuery();
            var content = ProcessDatabaseSession.Query(query);

            return Response.AsJson(content);
        }
		
        /// <summary>
        /// Breakdown of resources by crawl source, again taking its crawl only from the session.
        /// </summary>
        global::Nancy.Response FetchCrawlSourceAggregate(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var query = new CrawlSourceAggregateResourceQuery();
            var content = ProcessDatabaseSession.Query(query);

            return Response.AsJson(content);
        }

        /// <summary>
        /// Content-type breakdown of resources; the handler name matches the route key registered
        /// in the constructor.
        /// </summary>
        global::Nancy.Response FetchContentTypeAggregateQuery(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

            var query = new FetchResourceContentTypeAggregateQuery();
            var content = ProcessDatabaseSession.Query(query);

            return Response.AsJson(content);
        }
    }
}
