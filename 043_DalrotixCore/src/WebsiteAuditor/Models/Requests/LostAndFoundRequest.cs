/*
 * Sealed crawl request that adds a section name.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public sealed class LostAndFoundRequest : WebsiteAuditCrawlRequest
	{
		public string Section { get; set; }
	}
}
