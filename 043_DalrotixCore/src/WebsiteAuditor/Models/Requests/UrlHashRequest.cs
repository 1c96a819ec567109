/*
 * Crawl request for one URL hash, which is serialised through LongToStringConverter.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class UrlHashRequest : WebsiteAuditCrawlRequest
	{
		[JsonConverter(typeof(LongToStringConverter))]
		public long UrlHash { get; set; }
	}
}
