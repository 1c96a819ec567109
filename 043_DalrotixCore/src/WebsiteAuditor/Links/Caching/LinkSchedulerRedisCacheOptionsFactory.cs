using Dalrotix.Core.Crawler.PageScheduler;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching;

/// <summary>
/// Builds link-cache options that reuse the page scheduler's Redis connection, TTL, crawl ID and
/// data directory, so both caches point at the same server and the same SQLite export target.
/// </summary>
public static class LinkSchedulerRedisCacheOptionsFactory
{
    /// <summary>
    /// Creates a new <see cref="LinkSchedulerRedisCacheOptions" /> instance with values populated from the specified
    /// PageSchedulerRedisCacheOptions.
    /// </summary>
    /// <param name="pageSchedulerOptions">
    /// The <see cref="PageSchedulerRedisCacheOptions" /> containing configuration settings for the page scheduler used
    /// to initialize the link scheduler Redis cache options.
    /// </param>
    /// <returns>
    /// A <see cref="LinkSchedulerRedisCacheOptions" /> instance with properties initialized from the provided
    /// <paramref name="pageSchedulerOptions" />.
    /// </returns>
    public static LinkSchedulerRedisCacheOptions Create(PageSchedulerRedisCacheOptions pageSchedulerOptions)
    {
        // Settings not copied here keep the defaults in LinkSchedulerRedisCacheOptions.
        // StorageMode is set to BulkExport because the property has no initializer and would
        // otherwise take the enum's zero value. UseBloomFilter and AutoTierThresholdMB repeat the
        // class defaults, so changing only the class defaults leaves these two unchanged.
        return new LinkSchedulerRedisCacheOptions
        {
            Host = pageSchedulerOptions.Host,
            Port = pageSchedulerOptions.Port,
            Password = pageSchedulerOptions.Password,

            Database = pageSchedulerOptions.Database,
            ConnectTimeout = pageSchedulerOptions.ConnectTimeout,
            SyncTimeout = pageSchedulerOptions.SyncTimeout,
            
            AbortOnConnectFail = pageSchedulerOptions.AbortOnConnectFail,
            ConnectRetry = pageSchedulerOptions.ConnectRetry,
            KeepAlive = pageSchedulerOptions.KeepAlive,
            
            AllowAdmin = pageSchedulerOptions.AllowAdmin,
            
            LogTimeTaken = pageSchedulerOptions.LogTimeTaken, 
            
            DataExpirationDays = pageSchedulerOptions.DataExpirationDays,
            ExtendTtlOnAccess = pageSchedulerOptions.ExtendTtlOnAccess,
            TtlRefreshIntervalHours = pageSchedulerOptions.TtlRefreshIntervalHours,

            WebsiteAuditCrawlId = pageSchedulerOptions.WebsiteAuditCrawlId,
            DataDirectory = pageSchedulerOptions.DataDirectory,

            // Link-specific defaults
            StorageMode = LinkStorageMode.BulkExport,
            UseBloomFilter = true,
            AutoTierThresholdMB = 5000,
        };
    }
}
