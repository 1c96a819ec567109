/*
 * Index-status section of an inspection response. Its enum fields are bound by name through the
 * client's string-enum converter, and LastCrawlTime is null when the field is absent from the
 * body.
 */
using System;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.UrlInspect
{
	public class IndexStatusResult
	{
		[JsonPropertyName("verdict")]
		public UrlInspectIndexVerdict Verdict { get; set; }

		[JsonPropertyName("robotsTxtState")]
		public UrlInspectRobotsTxtState RobotsTxtState { get; set; }

		[JsonPropertyName("indexingState")]
		public UrlInspectIndexingState IndexingState { get; set; }

		[JsonPropertyName("pageFetchState")]
		public UrlInspectPageFetchState PageFetchState { get; set; }

		[JsonPropertyName("crawledAs")]
		public UrlInspectCrawlingUserAgent CrawledAs { get; set; }

		/// <summary>
		/// Kept as free text, unlike the enum-typed fields above.
		/// </summary>
		[JsonPropertyName("coverageState")]
		public string CoverageState { get; set; }

		[JsonPropertyName("googleCanonical")]
		public string GoogleCanonical { get; set; }

		[JsonPropertyName("userCanonical")]
		public string UserCanonical { get; set; }

		[JsonPropertyName("lastCrawlTime")]
		public DateTime? LastCrawlTime { get; set; }
	}
}
