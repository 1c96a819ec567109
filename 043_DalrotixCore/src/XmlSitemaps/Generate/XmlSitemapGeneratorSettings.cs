/*
 * Holds the options that drive sitemap generation, plus a request type that carries similar
 * choices as JSON. The generator reads the include flags to decide which tags to write, and the
 * depth lists to build its lookup tables. It uses MaxUrlsPerSitemap and SaveDirectoryPath to split
 * and place the files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Core.Crawler;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.XmlSitemaps.Generate
{
    public class XmlSitemapGeneratorSettings
    {
        public long WebsiteAuditCrawlId { get; set; }

        public bool IsDesktopConnection { get; set; }

        public List<CrawlSource> CrawlSources { get; set; }

        /// <summary>
        /// Takes the first listed source. Crawler applies only when the list is null, because an
        /// empty list yields the enum's default value instead.
        /// </summary>
        public CrawlSource CrawlSource => CrawlSources?.FirstOrDefault() ?? CrawlSource.Crawler;

        public bool IncludeDownloadsSitemap { get; set; }

        public bool IncludeImages { get; set; }

        /// <summary>
        /// The image query leaves out images referenced more times than this.
        /// </summary>
        public int MaxImageIncomingReferences { get; set; } = 3;

        /// <summary>
        /// Substrings matched against external image URLs, ignoring case. External images are
        /// written only on a match.
        /// </summary>
        public List<string> ImageCdnUrls { get; set; }

        public bool IncludeImageTitleTag { get; set; } = true;

        public bool IncludePriorityTag { get; set; }

        /// <summary>
        /// The first entry per depth counts, and the deepest depth's priority also serves every
        /// unlisted depth.
        /// </summary>
        public List<UrlPriority> UrlDepthPriorities { get; set; }

        public bool IncludeLastModifiedTag { get; set; }

        public bool UseHeaderForLastModified { get; set; } = true;

        /// <summary>
        /// Written as lastmod when header dates are turned off or missing for a URL.
        /// </summary>
        public DateTime DefaultLastModifiedDate { get; set; }

        public bool IncludeChangeFrequencyTag { get; set; }

        public UrlChangeFrequencySetting UrlChangeFrequencySetting { get; set; } = UrlChangeFrequencySetting.UseDefault;

        /// <summary>
        /// Used when no depth or header rule picks a frequency.
        /// </summary>
        public UrlChangeFrequency DefaultChangeFrequency { get; set; } = UrlChangeFrequency.Daily;

        public List<UrlDepthChangeFrequency> UrlDepthChangeFrequencies { get; set; }

        /// <summary>
        /// From protocol (max 50,000).
        /// </summary>
        private const int UrlsPerSitemapLimit = 50000;

        // setup with default
        private int _maxUrlsPerSitemap = UrlsPerSitemapLimit;

        /// <summary>
        /// Values above 50,000 are clamped, so 80,000 becomes 50,000. Lower values pass through
        /// unchanged.
        /// </summary>
        public int MaxUrlsPerSitemap
        {
            get => _maxUrlsPerSitemap;
            set => _maxUrlsPerSitemap = value > UrlsPerSitemapLimit ? UrlsPerSitemapLimit : value;
        }

        /// <summary>
        /// When this is empty, output goes to a temp folder and zipping is forced on.
        /// </summary>
        public string SaveDirectoryPath { get; set; }

        public bool ZipFiles { get; set; }

    }

    /// <summary>
    /// Request shape bound from JSON. The boolean fields use a custom converter, and the nullable
    /// fields stay null when absent from the input.
    /// </summary>
    public class XmlSitemapGeneratorSettingsRequest : WebsiteAuditXmlSitemapGeneratorSettings
    {
        public long WebsiteAuditCrawlId { get; set; }

        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.BooleanConverter))]
        public bool IsConnectedToServer { get; set; }

        /// <summary>
        /// One flag per crawl source, where the settings use a list of sources instead.
        /// </summary>
        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.BooleanConverter))]
        public bool CrawlSourceCrawler { get; set; }


        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.BooleanConverter))]
        public bool CrawlSourceXmlSiteMap { get; set; }

        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.BooleanConverter))]
        public bool CrawlSourceGoogleAnalytics { get; set; }

        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.BooleanConverter))]
        public bool CrawlSourceGoogleSearchAnalytics { get; set; }

        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.BooleanConverter))]
        public bool CrawlSourceUrlList { get; set; }


        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.BooleanConverter))]
        public bool IncludeLastModifiedTag { get; set; }

        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.BooleanConverter))]
        public bool UseHeaderForLastModified { get; set; } = true;

        public DateTime? DefaultLastModifiedDate { get; set; }


        public UrlChangeFrequencySetting? UrlChangeFrequencySetting { get; set; }

        public UrlChangeFrequency? DefaultChangeFrequency { get; set; }


        public string SaveDirectoryPath { get; set; }

        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.BooleanConverter))]
        public bool ZipFiles { get; set; }
    }
}
