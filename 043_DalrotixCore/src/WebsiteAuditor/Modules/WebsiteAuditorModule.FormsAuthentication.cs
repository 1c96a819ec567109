/*
 * Switches forms authentication on or off for one audit crawl from query-string values, saves the
 * crawl, and clears its URL's cookies when switching off.
 */
using Nancy;
using Dalrotix.Core.Http;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
	internal partial class WebsiteAuditorModule : BaseModule
	{

        private Response EnableOrDisableFormsAuthentication(dynamic o)
        {
            // A missing or zero crawl id ends the request with 400 before any database access.
            if ((Request.Query["websiteAuditCrawlId"] == null) ||
                (Request.Query["websiteAuditCrawlId"] == 0))
                return new Response() { StatusCode = HttpStatusCode.BadRequest };
            var query = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(Request.Query["websiteAuditCrawlId"]));

            var settings = query.Settings;
            settings.IsFormsAuthentication = Request.Query["enable"];

            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(query));

			// Turning off deletes cookies held for the crawl's URL; turning on leaves the jar
			// unchanged.
			if (!query.Settings.IsFormsAuthentication)
            {
                CookieJar.DeleteCookies(UriUtilities.Create(query.Url));
            }

            return new Response() { StatusCode = HttpStatusCode.OK };
        }
    }
}
