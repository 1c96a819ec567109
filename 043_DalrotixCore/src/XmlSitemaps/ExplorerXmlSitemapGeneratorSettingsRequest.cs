/*
 * Holds sitemap-generation options as plain properties on top of an ExplorerRequest, with no logic
 * of its own. Crawl sources arrive both as an int list and as one flag per source, depth
 * priorities as decimals, depth change frequencies as ints, and CDN image data as a single string.
 */
using System;
using System.Collections.Generic;

using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.XmlSitemaps
{
	internal class ExplorerXmlSitemapGeneratorSettingsRequest : ExplorerRequest
	{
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
		/// <summary>
		/// Starts true, as does UseHeaderForLastModified, matching XmlSitemapGeneratorSettings.
		/// </summary>
		public bool IncludeImageTitleTag { get; set; } = true;
		public bool IncludePriorityTag { get; set; }
		public List<decimal> UrlDepthPriorities { get; set; }
		public bool IncludeLastModifiedTag { get; set; }
		/// <summary>
		/// Nullable, unlike the non-nullable date in XmlSitemapGeneratorSettings, so a request may
		/// leave it unset; the same holds for the two change-frequency fields.
		/// </summary>
		public DateTime? DefaultLastModifiedDate { get; set; }
		public bool UseHeaderForLastModified { get; set; } = true;
		public bool IncludeChangeFrequencyTag { get; set; }
		public UrlChangeFrequencySetting? UrlChangeFrequencySetting { get; set; }
		public UrlChangeFrequency? DefaultChangeFrequency { get; set; }
		public List<int> UrlDepthChangeFrequencies { get; set; }
		public string SaveDirectoryPath { get; set; }
	}
}
