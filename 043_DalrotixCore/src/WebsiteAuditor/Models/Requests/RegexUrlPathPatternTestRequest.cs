/*
 * Request holding a regex pattern and a URL path to test it against.
 */
namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class RegexUrlPathPatternTestRequest
	{
		public string Pattern { get; set; }

		public string UrlPath { get; set; }
	}
}
