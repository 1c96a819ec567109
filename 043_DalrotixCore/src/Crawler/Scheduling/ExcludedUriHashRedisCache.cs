using Polly;
using Serilog;
using StackExchange.Redis;
using Dalrotix.Core.Robots.Caching;

namespace Dalrotix.Core.Crawler.Scheduling;

/// <summary>
/// Redis-based implementation of IExcludedUriHashCache for distributed excluded URI caching
/// Uses Redis Sets for efficient set operations with time tracking
/// Inherits from BaseRedisSetCache for shared Redis functionality
/// </summary>
public sealed class ExcludedUriHashRedisCache : BaseRedisSetCache, IExcludedUriHashCache
{
    /// <summary>
    /// Gets the count of excluded URIs
    /// </summary>
    public new int Count => base.Count;

    /// <summary>
    /// Initializes a new instance of the ExcludedUriHashRedisCache class
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="database">Redis database</param>
    /// <param name="websiteAuditCrawlId">Website audit crawl ID for unique namespacing</param>
    /// <param name="logTimeTaken">Whether to log operation timing for performance monitoring</param>
    public ExcludedUriHashRedisCache(
        ILogger logger,
        IDatabase database,
        long websiteAuditCrawlId,
        bool logTimeTaken = false,
        int countCacheRefreshIntervalSeconds = 30,
        int dataExpirationDays = 30,
        bool extendTtlOnAccess = true,
        int ttlRefreshIntervalHours = 6)
        : base(logger, database, "excluded_uri", websiteAuditCrawlId, logTimeTaken, 
               countCacheRefreshIntervalSeconds, dataExpirationDays, extendTtlOnAccess, ttlRefreshIntervalHours)
    {
    }

    /// <summary>
    /// Adds a URI hash to the Redis set
    /// </summary>
    public new void Add(long uriHash) => base.Add(uriHash);

    /// <summary>
    /// Removes a URI hash from the cache
    /// </summary>
    /// <param name="uriHash">URI hash to remove</param>
    /// <returns>True if the hash was found and removed</returns>
    public new bool Remove(long uriHash) => base.Remove(uriHash);

    /// <summary>
    /// Gets the cache type name for logging purposes
    /// </summary>
    protected override string GetCacheTypeName() => "excluded";

    /// <summary>
    /// Gets the default result for Contains operations - excluded URIs are not automatically allowed
    /// </summary>
    protected override bool GetDefaultContainsResult() => false;
}
