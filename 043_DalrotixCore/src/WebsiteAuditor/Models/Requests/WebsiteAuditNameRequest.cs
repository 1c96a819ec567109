/*
 * Request with an Id and the name, URL and description for a website audit.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class WebsiteAuditNameRequest
	{
		public long Id { get; set; }

		public string Name { get; set; }
		
		public string Url { get; set; }
		
		public string Description { get; set; }
	}
}
