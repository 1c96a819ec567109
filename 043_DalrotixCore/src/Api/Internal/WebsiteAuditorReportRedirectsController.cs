/*
 * Serves three GET redirect aggregates for a website audit crawl. Each builds a new query object
 * and returns whatever the shared base-controller helper gives for it.
 */
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Core.WebsiteAuditor.Redirects.Queries;

namespace Dalrotix.Core.Api.Internal
{
	public class WebsiteAuditorReportRedirectsController : BaseController
	{
		[HttpGet]
		public IActionResult FetchRedirectsByDepthAggregate()
			=> GetWebsiteAuditCrawlRequestQueryAsync(new RedirectByDepthAggregateQuery());

		[HttpGet]
		public IActionResult FetchHttpStatusAggregate()
			=> GetWebsiteAuditCrawlRequestQueryAsync(new RedirectsHttpStatusAggregateQuery());

		[HttpGet]
		public IActionResult FetchCrawlSourceAggregate()
			=> GetWebsiteAuditCrawlRequestQueryAsync(new RedirectsCrawlSourceAggregateQuery());
	}
}
