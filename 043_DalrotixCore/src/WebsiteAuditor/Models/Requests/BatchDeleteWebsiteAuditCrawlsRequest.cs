/*
 * Request body carrying a list of website audit crawl ids to delete together.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class BatchDeleteWebsiteAuditCrawlsRequest
	{
		public List<long> WebsiteAuditCrawlIds { get; set; }
	}
}
