/*
 * Crawl request that adds a list of predicates.
 */
using System.Collections.Generic;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class PredicateRequest : WebsiteAuditCrawlRequest
	{
		public List<Predicate> Predicates { get; set; }
	}
}
