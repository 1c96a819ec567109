/*
 * Holds the per-crawl settings that CrawledLogFactory reads, and its static Create builds them
 * from a WebsiteAuditCrawl. Create picks the page scheduler cache type from the audit features,
 * copies the rate, data directory and phase switches from the crawl settings, and makes the Google
 * phases depend on two flags each.
 */
using Dalrotix.Core.FeatureManagement;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Crawler
{
    public class CrawledLogFactoryOptions
    {
        public PageSchedulerCacheType CacheType { get; set; }
        public int MaximumNumberUrlsPerSecond { get; set; }
        /// <summary>
        /// When this is null, CrawledLogFactory treats no phase as completed. Create never sets it.
        /// </summary>
        public WebsiteAuditProgress WebsiteAuditProgress { get; set; }
        public string DataDirectory { get; set; }

        public bool CrawlSitemaps { get; set; }
        public bool CrawlUrlList { get; set; }
        public bool CrawlBulkUrls { get; set; }

        public bool CrawlWebsite { get; set; }

        public bool CrawlGoogleAnalytics { get; set; }
        public bool CrawlGoogleSearchConsole { get; set; }

        public long WebsiteAuditCrawlId { get; set; }
        /// <summary>
        /// Create does not assign this value, so options built there keep 0.
        /// </summary>
        public int MaxPagesToCrawl { get; set; }

        public static CrawledLogFactoryOptions Create(WebsiteAuditCrawl websiteAuditCrawl, bool isCloud)
        {
            var pageSchedulerCacheType = PageSchedulerCacheType.InMemory; // default to in-memory
            // When a database cache is allowed, FrontierSqlite is kept only if the crawl asked for
            // it. Any other requested type becomes Sqlite.
            if (WebsiteAuditFeatures.Features(websiteAuditCrawl)
                .CanUseDatabaseCache(isCloud))
            {
                // use site website PageIndex (Frontier) or cache
                pageSchedulerCacheType = websiteAuditCrawl.CacheType == PageSchedulerCacheType.FrontierSqlite ? 
                    PageSchedulerCacheType.FrontierSqlite : 
                    PageSchedulerCacheType.Sqlite;
            }

            // Google Analytics and Search Console are enabled only when both their Do and Crawl
            // settings are true. CrawlPastedUrls maps to CrawlBulkUrls.
            return new CrawledLogFactoryOptions
            {
                WebsiteAuditCrawlId = websiteAuditCrawl.Id,
                CacheType = pageSchedulerCacheType,
                MaximumNumberUrlsPerSecond = websiteAuditCrawl.Settings.MaximumNumberUrlsPerSecond,
                DataDirectory = websiteAuditCrawl.DataDirectoryPath,
                CrawlWebsite = websiteAuditCrawl.Settings.CrawlWebsite,
                CrawlSitemaps = websiteAuditCrawl.Settings.CrawlSitemaps,
                CrawlGoogleAnalytics = websiteAuditCrawl.Settings.DoGoogleAnalytics
                                       && websiteAuditCrawl.Settings.CrawlGoogleAnalytics,
                CrawlGoogleSearchConsole = websiteAuditCrawl.Settings.DoGoogleSearchConsole
                                           && websiteAuditCrawl.Settings.CrawlGoogleSearchConsole,
                CrawlUrlList = websiteAuditCrawl.Settings.CrawlUrlList,
                CrawlBulkUrls = websiteAuditCrawl.Settings.CrawlPastedUrls,
            };
        }
    }
}
