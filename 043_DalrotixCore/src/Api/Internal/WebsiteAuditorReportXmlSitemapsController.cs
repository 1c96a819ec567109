/*
 * Builds two HTML tables for an audit crawl: its XML sitemaps and its Google Search Console
 * sitemaps. Both actions first work out whether Search Console data exists and pass that flag to
 * the table builder.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.Google.GoogleSearchConsole.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Sitemaps.UI;

namespace Dalrotix.Core.Api.Internal
{
	public class WebsiteAuditorReportXmlSitemapsController : BaseController
	{
		[HttpGet]
		public async Task<IActionResult> FetchXmlSitemaps()
		{
			var request = GetModel<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			// A crawl that was not imported reads its settings. The flag is true only for an
			// account id above zero, and false when the settings entry is null, since null > 0 is
			// false. An imported crawl asks its database instead.
			var hasGoogleSearchConsoleData = !websiteAuditCrawl.Imported
				? websiteAuditCrawl.Settings.GoogleSearchConsoleSettings?.GoogleAccountId > 0
				: ProcessDatabaseSession.Query(new HasGoogleSearchConsoleDataQuery());

			string content = await XmlSitemapTable.Build(ProcessDatabaseSession, hasGoogleSearchConsoleData);
			return HtmlResult(content);
		}

		[HttpGet]
		public async Task<IActionResult> FetchGoogleSearchConsoleSitemaps()
		{
			var request = GetModel<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var hasGoogleSearchConsoleData = !websiteAuditCrawl.Imported
				? websiteAuditCrawl.Settings.GoogleSearchConsoleSettings?.GoogleAccountId > 0
				: ProcessDatabaseSession.Query(new HasGoogleSearchConsoleDataQuery());

			string content = await GoogleXmlSitemapTable.Build(ProcessDatabaseSession, hasGoogleSearchConsoleData);
			return HtmlResult(content);
		}
	}
}
