/*
 * Request for trying a content extraction setup (mode, path, attribute, regex, operation, format)
 * against given HTML or a URL.
 */
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class ContentExtractionTestRequest
	{
		public ContentExtractionMode Mode { get; set; }

		public string Path { get; set; }

		public string AttributeName { get; set; }

		public ContentExtractionDataType Data { get; set; }

		public string Regex { get; set; }

		/// <summary>
		/// RegexGroup defaults to 1 when the body omits it, whereas in .NET regex numbering group 0
		/// is the whole match.
		/// </summary>
		public int RegexGroup { get; set; } = 1;

		public bool RegexIgnoreCase { get; set; }

		public ContentExtractionOperation Operation { get; set; }

		public ContentExtractionFormat Format { get; set; }

		public string Html { get; set; }

		public string Url { get; set; }
	}
}
