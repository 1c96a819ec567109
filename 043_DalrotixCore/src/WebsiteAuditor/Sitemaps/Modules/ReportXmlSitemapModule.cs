/*
 * Serves two HTML tables for the XML sitemap report, one of sitemaps found and one for Google
 * Search Console sitemaps. Both handlers open the crawl's session for the bound
 * WebsiteAuditCrawlId. Each then works out the same useGsc flag and passes it with the session to
 * a table builder, returning the markup as HTML. For a crawl that was not imported, the flag comes
 * from the crawl's settings; for an imported crawl, it comes from asking the crawl database
 * whether Search Console data exists.
 */
using Microsoft.AspNet.SignalR;
using Nancy.ModelBinding;
using Dalrotix.Common.Configuration;
using Dalrotix.Core.Data;
using Dalrotix.Core.Helpers;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Project;
using Dalrotix.Core.Reports.Table;
using Dalrotix.Core.SignalR;
using Dalrotix.Core.WebsiteAuditor.CrawlSettings;
using Dalrotix.Core.WebsiteAuditor.Helpers;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Models;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.UI;
using Dalrotix.Core.Google.Sheets;
using Dalrotix.Core.Google.Sheets.Helpers;
using Dalrotix.Core.Lamar;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.Helpers;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Modules
{
    internal class ReportXmlSitemapModule : BaseModule
    {
		private Application _application;

        public ReportXmlSitemapModule(Application application, MainDatabaseSession mainDatabaseSession, ILogger logger) :
            base(mainDatabaseSession, logger, nameof(WebsiteAuditorReportXmlSitemaps))
        {
			_application = application;
 
	
		    // The usage event is recorded once for each construction of the module.
		    _application.AddUniqueUserEvent("XML Sitemap Report");
			Get["/FetchXmlSitemaps"] = _ => FetchXmlSitemaps(_);
            Get["/FetchGoogleSearchConsoleSitemaps"] = _ => FetchGoogleSearchConsoleSitemaps(_);
            
        }
		
        global::Nancy.Response FetchXmlSitemaps(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
			
            // Examples: Imported false with GoogleSearchConsoleSettings null gives false, and the
            // && stops before GoogleAccountId is read; a settings object with GoogleAccountId 0
            // also gives false; Imported true ignores settings and runs
            // HasGoogleSearchConsoleDataQuery, which only this branch executes.
            bool useGsc = !websiteAuditCrawl.Imported ? websiteAuditCrawl.Settings.GoogleSearchConsoleSettings != null && websiteAuditCrawl.Settings.GoogleSearchConsoleSettings.GoogleAccountId > 0 
                : ProcessDatabaseSession.Query(new Google.GoogleSearchConsole.Queries.HasGoogleSearchConsoleDataQuery());

            string html = XmlSitemapTable.Build(ProcessDatabaseSession, useGsc);

            return Response.AsHtml(html);
        }

        global::Nancy.Response FetchGoogleSearchConsoleSitemaps(dynamic o)
        {
            var request = this.Bind<WebsiteAuditCrawlRequest>();
            var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);
            
            // This repeats the rule in FetchXmlSitemaps, so a change to one must be copied to the
            // other to keep the two tables consistent.
            bool useGsc = !websiteAuditCrawl.Imported ? websiteAuditCrawl.Settings.GoogleSearchConsoleSettings != null && websiteAuditCrawl.Settings.GoogleSearchConsoleSettings.GoogleAccountId > 0
                : ProcessDatabaseSession.Query(new Google.GoogleSearchConsole.Queries.HasGoogleSearchConsoleDataQuery());			
            
            var html = GoogleXmlSitemapTable.Build(ProcessDatabaseSession, useGsc);

            return Response.AsHtml(html);
        }
    }
}
