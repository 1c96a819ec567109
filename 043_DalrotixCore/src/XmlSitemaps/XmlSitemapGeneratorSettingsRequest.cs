/*
 * Has the same option set as ExplorerXmlSitemapGeneratorSettingsRequest, but it stands alone
 * rather than deriving from ExplorerRequest and carries the WebsiteAuditCrawlId itself. Nothing
 * here caps values; the 50,000 limit applies only in the settings' MaxUrlsPerSitemap setter.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.XmlSitemaps
{
	internal class XmlSitemapGeneratorSettingsRequest
	{
		public long WebsiteAuditCrawlId { get; set; }
		public List<int> CrawlSources { get; set; }
		public bool CrawlSourceCrawler { get; set; }
		public bool CrawlSourceXmlSiteMap { get; set; }
		public bool CrawlSourceGoogleAnalytics { get; set; }
		public bool CrawlSourceGoogleSearchAnalytics { get; set; }
		public bool CrawlSourceUrlList { get; set; }
		public bool IncludeDownloadsSitemap { get; set; }
		public bool IncludeImages { get; set; }
		public int MaxImageIncomingReferences { get; set; }
		public string ImageCdnUrlData { get; set; }
		public bool IncludeImageTitleTag { get; set; } = true;
		public bool IncludePriorityTag { get; set; }
		/// <summary>
		/// Bare decimals, whereas the settings hold UrlPriority items pairing a Depth with a
		/// Priority.
		/// </summary>
		public List<decimal> UrlDepthPriorities { get; set; }
		public bool IncludeLastModifiedTag { get; set; }
		public DateTime? DefaultLastModifiedDate { get; set; }
		public bool UseHeaderForLastModified { get; set; } = true;
		public bool IncludeChangeFrequencyTag { get; set; }
		public UrlChangeFrequencySetting? UrlChangeFrequencySetting { get; set; }
		public UrlChangeFrequency? DefaultChangeFrequency { get; set; }
		/// <summary>
		/// Ints here; the settings use UrlDepthChangeFrequency items holding Depth and
		/// ChangeFrequency.
		/// </summary>
		public List<int> UrlDepthChangeFrequencies { get; set; }
		public string SaveDirectoryPath { get; set; }
	}
}
