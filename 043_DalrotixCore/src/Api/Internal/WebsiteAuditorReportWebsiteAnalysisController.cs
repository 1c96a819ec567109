/*
 * Returns, as JSON, the website analysis of one audit crawl, found from the crawl id in the bound
 * request.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using Dalrotix.Core.WebsiteAuditor.Website.Queries;

namespace Dalrotix.Core.Api.Internal
{
	public class WebsiteAuditorReportWebsiteAnalysisController : BaseController
	{
		[HttpGet]
		public IActionResult GetWebsiteAnalysis()
		{
			var request = GetModel<WebsiteAuditCrawlRequest>();
			var websiteAuditCrawl = GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

			// Queries by the loaded crawl's Id, not the raw request value.
			var output = ProcessDatabaseSession.Query(new GetWebsiteAnalysisQuery(websiteAuditCrawl.Id));

			return Json(output);
		}
	}
}
