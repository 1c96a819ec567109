using System;
using Serilog;
using StackExchange.Redis;

namespace Dalrotix.Core.Crawler.Scheduling;

/// <summary>
/// Redis implementation of scheduled URI cache using StackExchange.Redis
/// Provides distributed scheduled URI hash storage with Redis Sets
/// Inherits from BaseRedisSetCache for shared Redis functionality
/// </summary>
public sealed class ScheduledUriHashRedisCache : BaseRedisSetCache, IScheduledUriHashCache
{
    private readonly ScheduledUriHashRedisCacheOptions _options;
    private readonly Timer? _countRefreshTimer;
    
    /// <summary>
    /// Gets the count of scheduled URIs
    /// </summary>
    public new int Count => base.Count;

    /// <summary>
    /// Initializes a new instance of the ScheduledUriHashRedisCache class
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="database">Redis database instance</param>
    /// <param name="options">Cache options</param>
    /// <param name="websiteAuditCrawlId">Website audit crawl ID for unique namespacing</param>
    public ScheduledUriHashRedisCache(
        ILogger logger, 
        IDatabase database, 
        ScheduledUriHashRedisCacheOptions options,
        long websiteAuditCrawlId)
        : base(logger, database, "scheduled_uri", websiteAuditCrawlId, 
               options.LogTimeTaken, options.CountCacheRefreshIntervalSeconds,
               options.DataExpirationDays, options.ExtendTtlOnAccess, options.TtlRefreshIntervalHours)
    {
        // Options are already read by the base constructor, which also loads the initial count.
        _options = options;
        
        // Start background timer for periodic count refresh
        if (_options.CountCacheRefreshIntervalSeconds > 0)
        {
            var refreshInterval = TimeSpan.FromSeconds(_options.CountCacheRefreshIntervalSeconds);
            // Unlike the base class, this timer refreshes the count in the background; its result
            // is thrown away, so it does not update the cached value used by Count.
            _countRefreshTimer = new Timer(RefreshCountCallback, null, refreshInterval, refreshInterval);
        }
    }

    /// <summary>
    /// Updates the Redis-based count from the current set length (public interface method)
    /// </summary>
    /// <returns>The updated count of items in the scheduled URI set</returns>
    public int UpdateScheduledUriCount() => UpdateCount();

    /// <summary>
    /// Callback method for background count refresh timer
    /// </summary>
    private void RefreshCountCallback(object? state)
    {
        try
        {
            UpdateCount();
        }
        catch (Exception ex)
        {
            // UpdateCount already catches Redis errors, so this guard only covers failures outside
            // that path.
            Logger.Error(ex, "Failed to refresh scheduled URI count");
        }
    }

    /// <summary>
    /// Gets the cache type name for logging purposes
    /// </summary>
    protected override string GetCacheTypeName() => "scheduled";

    /// <summary>
    /// Gets the default result for Contains operations - scheduled URIs are allowed by default
    /// </summary>
    protected override bool GetDefaultContainsResult() => true;





    /// <summary>
    /// Disposes the Redis scheduled URI cache and releases resources
    /// </summary>
    public override void Dispose()
    {
        // This timer is stopped before the base disposes, so a count refresh does not fire during
        // teardown.
        _countRefreshTimer?.Dispose(); // Dispose scheduled URI specific timer
        base.Dispose(); // Call base class dispose
    }
}

/// <summary>
/// Configuration options for the Redis-based scheduled URI cache
/// </summary>
public sealed class ScheduledUriHashRedisCacheOptions : BaseRedisOptions
{
    /// <summary>
    /// Maximum size of in-memory local cache
    /// </summary>
    public int LocalCacheSize { get; set; } = 100000;

    /// <summary>
    /// Whether to enable local caching for frequently accessed items
    /// </summary>
    public bool EnableLocalCache { get; set; } = true;
}
