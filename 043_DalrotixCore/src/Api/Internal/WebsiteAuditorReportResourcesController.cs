/*
 * Serves resource data for a website audit crawl. Two actions bind a UrlHashRequest, load the
 * crawl, query ProcessDatabaseSession and return JSON. The other five each pass a fresh aggregate
 * query to a shared base-controller helper.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.Core.WebsiteAuditor.Crawl.Queries;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;

namespace Dalrotix.Core.Api.Internal
{
	public class WebsiteAuditorReportResourcesController : BaseController
	{

		[HttpGet]
		public IActionResult ResourcesForUrl()
		{
			var request = GetModel<UrlHashRequest>();
			// The crawl this returns is unused here. The call runs first for the database session
			// it sets up, which the query below uses.
			GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			var results = ProcessDatabaseSession.Query(new FetchResourcesForUrlQuery(request.UrlHash));

			return Json(results);
		}

		[HttpGet]
		public IActionResult InsecureResourcesForUrl()
		{
			var request = GetModel<UrlHashRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			// The crawl's DoResourceAnalysis setting goes in with the URL hash, so the result
			// depends on whether resource analysis was on for that crawl.
			var insecureResources = ProcessDatabaseSession.Query(new FetchInsecureResourcesByUrlIdQuery(
				request.UrlHash,
				websiteAuditCrawl.Settings.DoResourceAnalysis
			));

			return Json(insecureResources);
		}

		[HttpGet]
		public IActionResult FetchProtocolAggregate()
			=> GetWebsiteAuditCrawlRequestQueryAsync(new ProtocolAggregateResourceQuery());

		[HttpGet]
		public IActionResult FetchCrawlStatusByDepthAggregate()
			=> GetWebsiteAuditCrawlRequestQueryAsync(new FetchResourceCrawlStatusByDepthAggregateQuery());

		[HttpGet]
		public IActionResult FetchHttpStatusAggregate()
			=> GetWebsiteAuditCrawlRequestQueryAsync(new HttpStatusAggregateResourceQuery());

		[HttpGet]
		public IActionResult FetchCrawlSourceAggregate()
			=> GetWebsiteAuditCrawlRequestQueryAsync(new CrawlSourceAggregateResourceQuery());

		[HttpGet]
		public IActionResult FetchContentTypeAggregateQuery()
			=> GetWebsiteAuditCrawlRequestQueryAsync(new FetchResourceContentTypeAggregateQuery());
	}
}
