/*
 * Request for one crawl id with a string-to-string map of fixed hint messages.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Models.Requests
{
	public class WebsiteAuditCrawlFixedHintMessagesRequest
	{
		public long WebsiteAuditCrawlId { get; set; }

		/// <summary>
		/// The map is read and written through DictionaryStringStringJsonConverter instead of
		/// default dictionary handling.
		/// </summary>
		[JsonConverter(typeof(DictionaryStringStringJsonConverter))]
		public Dictionary<string, string> FixedHintMessages { get; set; }
	}
}
