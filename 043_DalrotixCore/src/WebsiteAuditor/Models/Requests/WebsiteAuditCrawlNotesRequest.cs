/*
 * Request carrying an id and the notes text for it.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class WebsiteAuditCrawlNotesRequest
	{
		public long Id { get; set; }
		
		public string Notes { get; set; }
	}
}
