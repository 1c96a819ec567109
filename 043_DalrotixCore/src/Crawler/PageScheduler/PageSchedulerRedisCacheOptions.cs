using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.WebsiteAuditor;
using System.IO;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Crawler.PageScheduler;

/// <summary>
/// Settings for one audit crawl's page scheduler, combining the Redis connection from the base
/// options with crawl limits, crawl switches and batching sizes.
/// </summary>
public sealed class PageSchedulerRedisCacheOptions : BaseRedisOptions
{
    /// <summary>
    /// Database Session to interact with Data Layer
    /// </summary>
    public IProcessDatabaseSession ProcessDatabaseSession { get; set; }
    
    /// <summary>
    /// Maximum Number of Pages to Crawl for This Level
    /// </summary>
    public int MaxPagesToCrawl { get; set; }

    /// <summary>
    /// Default to Start of Cycle - Starts Crawler
    /// </summary>
    public SchedulerCrawlStage InitialSchedulerCrawlStage { get; set; }

    /// <summary>
    /// Directory to Get Config and Write Data from Crawl to
    /// </summary>
    public string DataDirectory { get; set; }

    /// <summary>
    /// Directory to Get Config and Write Data from Crawl to
    /// </summary>
    public string CacheDirectory { get; set; }

    /// <summary>
    /// Local Agent's Directory Where SQLite DB is Stored 
    /// </summary>
    public string AuditDatabasePath { get; set; }

    /// <summary>
    /// Website Audit Crawl Option on whether to Crawl Links or not
    /// </summary>
    public bool CrawlWebsite { get; set; }

    /// <summary>
    /// Website Audit Crawl Option on whether to Crawl Sitemaps or not
    /// </summary>
    public bool CrawlSitemaps { get; set; }

    /// <summary>
    /// Website Audit Crawl Option on whether to Crawl Google Analytics or not
    /// </summary>
    public bool CrawlGoogleAnalytics { get; set; }

    /// <summary>
    /// Website Audit Crawl Option on whether to Crawl Google Search Console or not
    /// </summary>
    public bool CrawlGoogleSearchConsole { get; set; }

    /// <summary>
    /// Website Audit Crawl Option on whether to Crawl URL List or not
    /// </summary>
    public bool CrawlUrlList { get; set; }

    /// <summary>
    /// The Id of the current Audit Crawl
    /// </summary>
    public long WebsiteAuditCrawlId { get; set; }

    /// <summary>
    /// This is the min and max values for fetching. It's only a constraint on fetching, not on the overall queuing
    /// </summary>
    public int PageFetchBatchSize { get; set; } = 100;

    /// <summary>
    /// Upper bound on pages buffered in process between fetches from Redis; the default of 300 is
    /// three default fetch batches of 100.
    /// </summary>
    public int LocalQueueCapacity { get; set; } = 300;
    public bool EnablePipelining { get; set; } = true;
    /// <summary>
    /// Caps how many entries go to Redis in one batched insert; larger link sets are expected to be
    /// split into chunks of at most this many.
    /// </summary>
    public int MaxBatchInsertSize { get; set; } = 500;
    /// <summary>
    /// Milliseconds the Redis client waits on a synchronous call before failing; 5000 is five
    /// seconds.
    /// </summary>
    public int SyncTimeoutMs { get; set; } = 5000;

    /// <summary>
    /// Statistics are persisted once a minute by default, while in-memory statistics refresh every
    /// 5 seconds, so about 12 updates fall between persists.
    /// </summary>
    public int StatisticsPersistIntervalMinutes { get; set; } = 1;

    public int StatisticsUpdateIntervalSeconds { get; set; } = 5;
    
    /// <summary>
    /// When enabled, groups links from the same page to be added to Redis in a single transaction for better performance.
    /// </summary>
    public bool UseTransactions { get; set; } = true;
    
    /// <summary>
    /// When enabled, uses a local cache during parsing to avoid querying Redis for URIs we already know.
    /// </summary>
    public bool EnableScheduledUriLocalCache { get; set; } = true;
    
    /// <summary>
    /// Maximum capacity of the local URI cache before eviction is triggered.
    /// Default is 100,000 items.
    /// </summary>
    public int ScheduledUriLocalCacheSize { get; set; } = 100000;
}

/// <summary>
/// Builds scheduler options for a given audit crawl.
/// </summary>
public static class PageSchedulerRedisCacheOptionsFactory
{
    /// <summary>
    /// Copies the Redis connection from the shared config and the per-crawl limits and crawl
    /// switches from the audit crawl settings. The cache directory is never set here and stays
    /// null.
    /// </summary>
    public static PageSchedulerRedisCacheOptions Create(
        WebsiteAuditCrawl websiteAuditCrawl,
        DalrotixConfig dalrotixConfig,
        IProcessDatabaseSession processDatabaseSession,
        SchedulerCrawlStage? schedulerCrawlStage = default) =>
        new PageSchedulerRedisCacheOptions
        {
            ProcessDatabaseSession = processDatabaseSession,
            WebsiteAuditCrawlId = websiteAuditCrawl.Id,
            Host = dalrotixConfig.Redis.Host,
            Port = dalrotixConfig.Redis.Port,
            Password = dalrotixConfig.Redis.Password,
            Database = dalrotixConfig.Redis.Database,
            AllowAdmin = true,
            InitialSchedulerCrawlStage = schedulerCrawlStage ?? default(SchedulerCrawlStage),
            MaxPagesToCrawl = websiteAuditCrawl.Settings.MaximumPagesToCrawl,
            DataDirectory = websiteAuditCrawl.DataDirectoryPath,
            AuditDatabasePath = websiteAuditCrawl.DatabasePath,
            CrawlWebsite = websiteAuditCrawl.Settings.CrawlWebsite,
            CrawlSitemaps = websiteAuditCrawl.Settings.CrawlSitemaps,
            CrawlGoogleAnalytics = websiteAuditCrawl.Settings.CrawlGoogleAnalytics,
            CrawlGoogleSearchConsole = websiteAuditCrawl.Settings.CrawlGoogleSearchConsole,
            CrawlUrlList = websiteAuditCrawl.Settings.CrawlUrlList
        };
}
