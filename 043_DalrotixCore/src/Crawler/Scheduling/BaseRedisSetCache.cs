using System.Diagnostics;
using Polly;
using Polly.Retry;
using Serilog;
using StackExchange.Redis;

namespace Dalrotix.Core.Crawler.Scheduling;

/// <summary>
/// Base class for Redis-based set cache implementations
/// Provides common Redis set operations with retry logic and time tracking
/// </summary>
public abstract class BaseRedisSetCache : IDisposable
{
    protected readonly ILogger Logger;
    protected readonly IDatabase Database;
    protected readonly RetryPolicy RetryPolicy;
    protected readonly string RedisSetKey;
    protected readonly bool LogTimeTaken;
    protected readonly int CountCacheRefreshIntervalSeconds;
    protected readonly int DataExpirationDays;
    protected readonly bool ExtendTtlOnAccess;
    protected readonly Timer? TtlRefreshTimer; // Automatic TTL refresh
    private volatile int _cachedCount = 0;
    private DateTime _lastCountUpdate = DateTime.MinValue;
    private volatile bool _isDisposed = false;
    private readonly Lock _countLock = new(); // For atomic count updates
    private readonly TimeSpan? _keyExpiration;
    private DateTime _lastTtlRefresh = DateTime.UtcNow;

    /// <summary>
    /// Gets the cache type name for logging purposes
    /// </summary>
    protected abstract string GetCacheTypeName();

    /// <summary>
    /// Gets the default result for Contains operations when Redis operation fails
    /// </summary>
    protected abstract bool GetDefaultContainsResult();

    /// <summary>
    /// Initializes a new instance of the BaseRedisSetCache class
    /// </summary>
    protected BaseRedisSetCache(
        ILogger logger,
        IDatabase database,
        string cacheKeyPrefix,
        long websiteAuditCrawlId,
        bool logTimeTaken = false,
        int countCacheRefreshIntervalSeconds = 30,
        int dataExpirationDays = 30,
        bool extendTtlOnAccess = true,
        int ttlRefreshIntervalHours = 6)
    {
        // Both dependencies are required, since every operation below goes through Database and
        // failures are logged.
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        Database = database ?? throw new ArgumentNullException(nameof(database));
        
        // The key is "prefix:crawlId", so an empty prefix or a non-positive id is rejected before
        // the key is built.
        if (string.IsNullOrEmpty(cacheKeyPrefix)) throw new ArgumentNullException(nameof(cacheKeyPrefix));
        if (websiteAuditCrawlId <= 0) throw new ArgumentNullException(nameof(websiteAuditCrawlId));
        
        LogTimeTaken = logTimeTaken;
        CountCacheRefreshIntervalSeconds = countCacheRefreshIntervalSeconds;
        DataExpirationDays = dataExpirationDays;
        ExtendTtlOnAccess = extendTtlOnAccess;
        // Example: prefix "excluded_uri" and crawl id 42 give the key "excluded_uri:42", one set
        // per crawl.
        RedisSetKey = $"{cacheKeyPrefix}:{websiteAuditCrawlId}";
        
        // Initialize TTL configuration
        if (DataExpirationDays > 0)
        {
            // A DataExpirationDays of zero or less leaves _keyExpiration null, which turns off
            // every TTL path below.
            _keyExpiration = TimeSpan.FromDays(DataExpirationDays);
            // This runs before any add, and expiring a key that does not exist yet has no effect,
            // so the first successful Add sets the TTL again.
            SetKeyExpiration();
            
            // Setup automatic TTL refresh timer if enabled
            if (ttlRefreshIntervalHours > 0)
            {
                var refreshInterval = TimeSpan.FromHours(ttlRefreshIntervalHours);
                // The timer keeps the key alive through idle periods of a long crawl; at one hour
                // it fires every hour after a one-hour delay.
                TtlRefreshTimer = new Timer(RefreshTtlCallback, null, refreshInterval, refreshInterval);
            }
        }
        
        // Configure retry policy
        RetryPolicy = Policy
            .Handle<Exception>()
            .WaitAndRetry(3, _ => TimeSpan.FromMilliseconds(10));
            
        // Initialize cached count (single Redis call instead of per-check calls)
        _cachedCount = UpdateCount();
        // The constructor loads the count once, so Count starts from the real set size and not
        // from zero.
        _lastCountUpdate = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets the count of items with configurable refresh interval for performance
    /// </summary>
    public virtual int Count
    {
        get
        {
            // Return cached count if within refresh interval
            if (CountCacheRefreshIntervalSeconds > 0)
            {
                // The fast path reads without the lock, so a caller may see a value up to one
                // interval old.
                var timeSinceUpdate = (DateTime.UtcNow - _lastCountUpdate).TotalSeconds;
                if (timeSinceUpdate < CountCacheRefreshIntervalSeconds)
                {
                    return _cachedCount;
                }
            }

            // Lock to ensure atomic count updates
            lock (_countLock)
            {
                // Double-check locking pattern to avoid unnecessary Redis calls
                var timeSinceUpdate = (DateTime.UtcNow - _lastCountUpdate).TotalSeconds;
                // Another thread may have refreshed while this one waited for the lock, so the age
                // is checked again before calling Redis.
                if (timeSinceUpdate >= CountCacheRefreshIntervalSeconds)
                {
                    // On failure UpdateCount returns the old cached value, yet the timestamp still
                    // moves forward, so retries wait a full interval.
                    _cachedCount = UpdateCount();
                    _lastCountUpdate = DateTime.UtcNow;
                }
            }

            return _cachedCount;
        }
    }

    /// <summary>
    /// Checks if URI hash is in the cache with operation timing
    /// </summary>
    public virtual bool Contains(long uriHash)
    {
        // After disposal no Redis call is made, and the subclass default is returned instead.
        if (_isDisposed) return GetDefaultContainsResult();

        try
        {
            Stopwatch? stopwatch = LogTimeTaken ? Stopwatch.StartNew() : null;

            // Polly retries up to three times, 10 ms apart, then the exception reaches the catch
            // below.
            var result = RetryPolicy.Execute(() =>
                Database.SetContains(RedisSetKey, uriHash));
            
            if (LogTimeTaken && stopwatch != null)
            {
                stopwatch.Stop();
            }
            
            // Extend TTL on successful read operations to keep hot data alive
            if (result && ExtendTtlOnAccess && _keyExpiration.HasValue)
            {
                // Only hits extend the TTL, and ExtendKeyExpiration throttles this to at most once
                // an hour.
                ExtendKeyExpiration();
            }

            return result;
        }
        catch (Exception)
        {
            // Read failures are not logged; the subclass default decides whether an unknown hash
            // counts as present.
            return GetDefaultContainsResult();
        }
    }

    /// <summary>
    /// Adds a URI hash to the Redis set with incremental count update for performance
    /// </summary>
    public virtual bool Add(long uriHash)
    {
        if (_isDisposed) return false;

        try
        {
            Stopwatch? stopwatch = LogTimeTaken ? Stopwatch.StartNew() : null;
            
            // SetAdd returns false for a hash that is already in the set, so duplicates leave the
            // count unchanged.
            var added = RetryPolicy.Execute(() =>
                Database.SetAdd(RedisSetKey, uriHash));

            if (LogTimeTaken && stopwatch != null)
            {
                stopwatch.Stop();
            }

            // Only update cache count if we actually added something (atomic increment)
            if (added)
            {
                // This is an interlocked change on the local copy only, so it can drift from Redis
                // until the next refresh.
                Interlocked.Increment(ref _cachedCount);
                
                // Extend TTL on successful write operations
                if (_keyExpiration.HasValue)
                {
                    // Writes reset the full TTL every time, unlike reads, which are throttled.
                    SetKeyExpiration();
                }
            }

            return added;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to add URI hash {UriHash} to {CacheType} Redis cache", uriHash, GetCacheTypeName());
            return false;
        }
    }

    /// <summary>
    /// Removes a URI hash from the Redis set with incremental count update for performance
    /// </summary>
    public virtual bool Remove(long uriHash)
    {
        if (_isDisposed) return false;

        try
        {
            Stopwatch? stopwatch = LogTimeTaken ? Stopwatch.StartNew() : null;
            
            var removed = RetryPolicy.Execute(() =>
                Database.SetRemove(RedisSetKey, uriHash));

            if (LogTimeTaken && stopwatch != null)
            {
                stopwatch.Stop();
            }

            // Only update cache count if we actually removed something (atomic decrement)
            if (removed)
            {
                // A removal does not touch the TTL.
                Interlocked.Decrement(ref _cachedCount);
            }

            return removed;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to remove URI hash {UriHash} from {CacheType} Redis cache", uriHash, GetCacheTypeName());
            return false;
        }
    }

    /// <summary>
    /// Clears all URI hashes from the Redis set and maintains cache consistency
    /// </summary>
    public virtual void Clear()
    {
        if (_isDisposed) return;

        // Clear local cache but do NOT delete from Redis to preserve audit data
        _cachedCount = 0;
        // Stamping the time makes Count return zero for the next interval, even though the Redis
        // set still holds its members.
        _lastCountUpdate = DateTime.UtcNow;

        // Keys will auto-expire based on TTL configuration
    }

    /// <summary>
    /// Manually refresh the count from Redis (useful for profiling)
    /// </summary>
    public virtual int UpdateCount()
    {
        if (_isDisposed) return _cachedCount;

        try
        {
            Stopwatch? stopwatch = LogTimeTaken ? Stopwatch.StartNew() : null;
            
            // The cast assumes the set holds no more than int.MaxValue members.
            var count = (int)RetryPolicy.Execute(() =>
                Database.SetLength(RedisSetKey));
            
            if (LogTimeTaken && stopwatch != null)
            {
                stopwatch.Stop();
            }

            return count;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to get {CacheType} URI count from Redis", GetCacheTypeName());
            // The stale value is returned, so callers cannot tell a failed refresh from a real
            // one.
            return _cachedCount; // Return last cached value on error
        }
    }

    /// <summary>
    /// Sets or refreshes the TTL on the Redis key
    /// </summary>
    protected virtual void SetKeyExpiration()
    {
        if (_isDisposed || !_keyExpiration.HasValue) return;
        
        try
        {
            // A TTL failure is only logged; it is not retried.
            Database.KeyExpire(RedisSetKey, _keyExpiration.Value);
            // This timestamp is what the read-path throttle measures from.
            _lastTtlRefresh = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to set TTL for {CacheType} key {Key}", GetCacheTypeName(), RedisSetKey);
        }
    }

    /// <summary>
    /// Extends the TTL on read operations (throttled to avoid excessive Redis calls)
    /// </summary>
    protected virtual void ExtendKeyExpiration()
    {
        // The one-hour throttle is fixed and does not follow TtlRefreshIntervalHours.
        var timeSinceLastRefresh = (DateTime.UtcNow - _lastTtlRefresh).TotalHours;
        
        // Only refresh if at least 1 hour has passed since last refresh to avoid excessive Redis calls
        if (timeSinceLastRefresh > 1.0)
        {
            SetKeyExpiration();
        }
    }

    /// <summary>
    /// Callback method for automatic TTL refresh timer
    /// </summary>
    private void RefreshTtlCallback(object? state)
    {
        if (!_isDisposed && _keyExpiration.HasValue)
        {
            SetKeyExpiration();
        }
    }


    /// <summary>
    /// Resumes from previous TTL-preserved audit data
    /// Call this when detecting an interrupted audit that should continue
    /// </summary>
    public virtual bool ResumeAudit()
    {
        if (_isDisposed) return false;

        try
        {
            // Check if Redis key still exists (hasn't been garbage collected)
            if (!Database.KeyExists(RedisSetKey))
            {
                // A missing key means the crawl data has expired or was deleted, so the caller has
                // to start over.
                Logger.Warning("[BaseRedisSetCache.ResumeAudit] Cannot resume audit - Redis key {Key} has expired or been deleted", 
                    RedisSetKey);
                return false;
            }

            // Refresh TTL to protect resumed audit from expiration
            if (_keyExpiration.HasValue)
            {
                // The TTL is refreshed before the count is read, so a key near its expiry is not
                // lost during resume.
                SetKeyExpiration();
                Logger.Information("[BaseRedisSetCache.ResumeAudit] Resumed audit for {CacheType} cache, TTL refreshed to {Days} days", 
                    GetCacheTypeName(), DataExpirationDays);
            }

            // Update count cache to reflect current state
            _cachedCount = UpdateCount();
            _lastCountUpdate = DateTime.UtcNow;
            
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to resume audit for {CacheType} cache", GetCacheTypeName());
            return false;
        }
    }

    /// <summary>
    /// Disposes the Redis cache
    /// </summary>
    public virtual void Dispose()
    {
        if (!_isDisposed)
        {
            // The flag is set first so that timer callbacks and other calls already under way stop
            // touching Redis.
            _isDisposed = true;

            // Dispose TTL timer
            TtlRefreshTimer?.Dispose();
            
            Logger.Information("[BaseRedisSetCache.Dispose] Disposed Redis {CacheType} cache", GetCacheTypeName());
        }
    }
}
