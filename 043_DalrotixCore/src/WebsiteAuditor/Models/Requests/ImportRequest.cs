/*
 * Request carrying a single File string for import.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class ImportRequest
	{
		public string File { get; set; }
	}
}
