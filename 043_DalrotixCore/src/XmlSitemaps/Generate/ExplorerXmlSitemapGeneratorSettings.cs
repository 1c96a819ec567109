/*
 * Settings for sitemap generation: which tags to include, how priority and change frequency are
 * chosen per URL depth, where files go and the query that supplies the URLs. The generator reads
 * these as it runs.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Urls;
namespace Dalrotix.Core.XmlSitemaps.Generate
{
    public class ExplorerXmlSitemapGeneratorSettings
    {
        /// <summary>
        /// Most URLs one sitemap may hold, and the ceiling MaxUrlsPerSitemap enforces.
        /// </summary>
        private const int UrlsPerSitemapLimit = 50000;

        public long WebsiteAuditCrawlId { get; set; }
        public List<CrawlSource> CrawlSources { get; set; }
        /// <summary>
        /// Falls back to Crawler when the list is null or empty.
        /// </summary>
        public CrawlSource CrawlSource => CrawlSources?.FirstOrDefault() ?? CrawlSource.Crawler;
        public bool IncludeDownloadsSitemap { get; set; }
        public bool IncludeImages { get; set; }

        public int MaxImageIncomingReferences { get; set; } = 3;

        public List<string> ImageCdnUrls { get; set; }

        public bool IncludeImageTitleTag { get; set; } = true;

        public bool IncludePriorityTag { get; set; }
        public List<UrlPriority> UrlDepthPriorities { get; set; }

        public bool IncludeLastModifiedTag { get; set; }
        /// <summary>
        /// Use each URL's own last-modified value where present, with DefaultLastModifiedDate as
        /// the fallback.
        /// </summary>
        public bool UseHeaderForLastModified { get; set; } = true;
        public DateTime DefaultLastModifiedDate { get; set; }

        public bool IncludeChangeFrequencyTag { get; set; }

        public bool ZipFiles { get; set; }
        /// <summary>
        /// Chooses whether change frequency comes from the default, the last-modified age or the
        /// URL depth.
        /// </summary>
        public UrlChangeFrequencySetting UrlChangeFrequencySetting { get; set; } = UrlChangeFrequencySetting.UseDefault;
        public UrlChangeFrequency DefaultChangeFrequency { get; set; } = UrlChangeFrequency.Daily;

        public List<UrlDepthChangeFrequency> UrlDepthChangeFrequencies { get; set; }

        private int _maxUrlsPerSitemap = UrlsPerSitemapLimit;
        public int MaxUrlsPerSitemap
        {
            get => _maxUrlsPerSitemap;
            // Values above 50000 are clamped, so 80000 stores 50000. Smaller values, including
            // zero or less, are kept. With zero the generator closes each file after one URL.
            set => _maxUrlsPerSitemap = value > UrlsPerSitemapLimit ? UrlsPerSitemapLimit : value;
        }

        public string SaveDirectoryPath { get; set; }
        /// <summary>
        /// The generator sets CompressLinks on this, so it must not be null when generation starts.
        /// </summary>
        public ReportQuerySettings<UrlResource> ReportQuerySettings { get; set; }
    }

    public class UrlDepthChangeFrequency
    {
        public int Depth { get; set; }
        public UrlChangeFrequency ChangeFrequency { get; set; }
    }

    public class UrlPriority
    {
        public int Depth { get; set; }
        public decimal Priority { get; set; }
    }
}
