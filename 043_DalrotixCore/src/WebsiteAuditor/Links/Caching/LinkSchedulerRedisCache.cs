using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using Microsoft.Extensions.ObjectPool;
using Polly;
using Polly.Retry;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using StackExchange.Redis;
using Dalrotix.Core.Crawler.Scheduling;

namespace Dalrotix.Core.WebsiteAuditor.Links.Caching;

/// <summary>
/// Provides link scheduling and caching functionality using a Redis backend to deduplicate crawled links.
/// A Redis-based storage mechanism for link scheduling.
/// This should help prevent duplicates getting processed and stored in a database table unnecessarily.
/// This storage provider will put all link stats and links into Redis for speed and reliability.
/// It also uses Bloom filters to speed up checks for existing links.
/// Bloom filter is a probabilistic data structure that can tell whether an item is possibly in the set or definitely not in the set.
/// The connection settings are pulled from StaticServiceProvider.Common.RedisDatabase, so previously created Redis connection can be reused.
/// </summary>
public sealed partial class LinkSchedulerRedisCache : ILinkScheduler, IDisposable
{
    private static string UpsertStatsScript;
    private LocalBloomFilter _anchorBloom;
    private LocalBloomFilter _hrefBloom;

    private readonly Serilog.ILogger _logger;
    private readonly ConcurrentBag<LinkStatsStruct> _linkStatsToBatchInsertOrUpdate = new();
    private readonly ConcurrentBag<Link> _linksToBatchInsert = new();
    private readonly Lock _linkStatsLocker = new();
    private IConnectionMultiplexer _redis;
    private IDatabase _database;
    private RetryPolicy _retryPolicy;
    private readonly LinkSchedulerRedisCacheOptions _options;
    private readonly bool _logTimeTaken;
    private volatile int _linkStatsToBatchInsertOrUpdateCount;
    private volatile int _linkToBatchInsertCount;
    private volatile LinkStorageMode _currentStorageMode;
    private bool _isDisposed;
    private readonly string _linkStatsKeyPrefix;
    private readonly string _linksKeyPrefix;
    private readonly string _linkStatsSetKey;
    private readonly string _linksSetKey;
    private readonly string _bloomKey;
    private readonly string _anchorBloomCheckpointKey;
    private readonly string _hrefBloomCheckpointKey;
    private readonly long _websiteAuditCrawlId;
    private long _lastBloomCheckpointMs;

    public LinkSchedulerRedisCache(
        Serilog.ILogger logger,
        LinkSchedulerRedisCacheOptions options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _websiteAuditCrawlId = options.WebsiteAuditCrawlId;
        _logTimeTaken = options.LogTimeTaken;
        _currentStorageMode = options.StorageMode;
        _anchorBloom = new LocalBloomFilter(options.BloomFilterExpectedItems, options.BloomFilterFalsePositiveRate);
        _hrefBloom = new LocalBloomFilter(options.BloomFilterExpectedItems, options.BloomFilterFalsePositiveRate);
        _linkStatsKeyPrefix = $"linkstats:{_websiteAuditCrawlId}";
        _linksKeyPrefix = $"links:{_websiteAuditCrawlId}";
        _linkStatsSetKey = $"linkstats_set:{_websiteAuditCrawlId}";
        _linksSetKey = $"links_set:{_websiteAuditCrawlId}";
        _bloomKey = $"links_bloom:{_websiteAuditCrawlId}";
        _anchorBloomCheckpointKey = $"bloom_ckpt:anchor:{_websiteAuditCrawlId}";
        _hrefBloomCheckpointKey = $"bloom_ckpt:href:{_websiteAuditCrawlId}";

        try
        {
            // Restore comes before the Redis bloom setup so saved local filters replace the empty
            // ones created above.
            RedisDatabase();
            RestoreBlooms();
            if (_options.UseBloomFilter)
            {
                InitializeBloomFilter();
            }

            if (_options.DataExpirationDays > 0)
            {
                SetKeyExpiration();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[LinkSchedulerRedisCache] Failed to initialize Redis link scheduler");
            throw;
        }
    }

    /// <summary>
    /// Initializes the Redis database connection and the retry policy.
    /// </summary>
    private void RedisDatabase()
    {
        try
        {
            _database = StaticServiceProvider.Common.RedisDatabase;
            _redis = _database.Multiplexer;
            // Any exception is retried ConnectRetry times with a fixed 10 ms pause; this policy
            // wraps only the set lookups.
            _retryPolicy = Policy.Handle<Exception>()
                .WaitAndRetry(_options.ConnectRetry, _ => TimeSpan.FromMilliseconds(10));
            _logger.Information(
                "[LinkSchedulerRedisCache.RedisDatabase] Successfully connected to Redis at {Host}:{Port} for link scheduler {WebsiteAuditCrawlId}, mode: {Mode}",
                _options.Host,
                _options.Port,
                _websiteAuditCrawlId,
                _currentStorageMode);
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown, so construction fails.
            _logger.Fatal(ex, "[LinkSchedulerRedisCache.RedisDatabase] Error initializing Redis database");
            throw;
        }
    }
    

    /// <summary>
    /// Not used in Redis implementation since AddIfNew returns bool.
    /// </summary>
    public IEnumerable<LinkStats> GetNewLinksFound()
    {
        return [];
    }
    

    public void Fill(IProcessDatabaseSession processDatabaseSession)
    {
        // Not used in Redis implementation
    }
    
    /// <summary>
    /// Adds each link with the flag at the same index; returns how many were new.
    /// </summary>
    public int AddIfNewBatch(IReadOnlyList<Link> links, IReadOnlyList<bool> isHrefOnParentUrlMultipleTimes)
    {
        var added = 0;
        for (var i = 0; i < links.Count; i++)
        {
            if (AddIfNew(links[i], isHrefOnParentUrlMultipleTimes[i]))
            {
                added++;
            }
        }

        return added;
    }

    /// <summary>
    /// Attempts to add a link to Redis storage if it has not been seen before.
    /// Uses a local Bloom filter as a first check to quickly determine if the link may have been seen,
    /// falling back to Redis set-based checks only if necessary.
    /// </summary>
    /// <param name="link">The link to add</param>
    /// <returns>True if the link was newly added, false if it was already seen</returns>
    public bool AddIfNew(Link link, bool isHrefOnParentUrlMultipleTimes)
    {
        // Links with no anchor text hash, a zero href hash, or an href pointing back at its own
        // parent page are dropped before touching either filter or the stats batch.
        if (link.HtmlNodeUrlTextHash == null || link.HtmlNodeUrlTextHash == 0 ||
           link.HrefHash == link.ParentUrlHash || link.HrefHash == 0)
        {
            return false;
        }
        try
        {
            // Add/query the LOCAL Bloom filter (lock-free, no Redis round-trip).
            var hrefWasMaybeSeen = _hrefBloom.MightContain(link.HrefHash);
            _hrefBloom.Add(link.HrefHash);

            bool isFollow = link.IsNofollow is not true;
            var stats = new LinkStatsStruct
            {
                Update = hrefWasMaybeSeen,
                HrefHash = link.HrefHash,
                JavaScriptLinkCount = link.IsJavaScript != JavaScriptLinkStatus.No ? 1 : 0,
                InternalFollowInlinkCount = isFollow ? 1 : 0,
                InternalNofollowInlinkCount = isFollow ? 0 : 1,
                InternalFollowContentInlinkCount = isFollow && link.Location == LinkLocation.Content ? 1 : 0,
                InternalNofollowContentInlinkCount = !isFollow && link.Location == LinkLocation.Content ? 1 : 0,
                FollowInlinksWithNonDescriptiveText = isFollow && link.NonDescriptiveText == true ? 1 : 0,
                InternalInlinkUrlCount = isHrefOnParentUrlMultipleTimes ? 0 : 1,
            };
            // When the href appears more than once on the same parent page, only the first
            // occurrence counts towards the per-URL counters; the per-link counters still go up by
            // one.
            if (!isHrefOnParentUrlMultipleTimes)
            {
                if (isFollow)
                    stats.InternalFollowedInlinkUrlCount = 1;
                else
                    stats.InternalNofollowedInlinkUrlCount = 1;
            }

            // Stats are queued for every accepted link, even when the anchor check below finds it
            // is a duplicate, so inlink counts include duplicate anchors.
            AddToBulkStorage(stats);

            // A definite miss in the local anchor filter means the link is new and is queued
            // without waiting on Redis; a possible hit falls through to the Redis set.
            if (!_anchorBloom.MightContain(link.HtmlNodeUrlTextHash.Value))
            {
                _anchorBloom.Add(link.HtmlNodeUrlTextHash.Value);
                AddLink(link);
                return true;
            }

            // On a Redis error this check reports the hash as seen, so the link is treated as a
            // duplicate and not queued.
            if (!HasHtmlNodeUrlTextHashAlreadyBeenSeen(link.HtmlNodeUrlTextHash.Value))
            {
                AddLink(link);
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[LinkSchedulerRedisCache] Failed to add link to Redis scheduler");
        }
        finally
        {
            // Interlocked.CompareExchange with 0/0 is the canonical lock-free volatile read of an int.
            if (Interlocked.CompareExchange(ref _linkStatsToBatchInsertOrUpdateCount, 0, 0) >= 5000)
            {
                BatchInsertOrUpdateLinkStats();
            }
            if (Interlocked.CompareExchange(ref _linkToBatchInsertCount, 0, 0) >= 5000)
            {
                BatchLinks();
            }
        }
        // Reached both for duplicates and after a caught exception, so false does not tell the
        // caller which of the two happened.
        return false;
    }
    
    /// <summary>
    /// Adds a link to the bulk storage for batching Redis statistics operations.
    /// </summary>
    private void AddToBulkStorage(LinkStatsStruct stats)
    {
        // The lock makes the Add plus counter increment atomic with the snapshot-and-clear in the
        // flush methods, so no entry is counted in one batch and stored in another.
        using (_linkStatsLocker.EnterScope())
        {
            _linkStatsToBatchInsertOrUpdate.Add(stats);
            Interlocked.Increment(ref _linkStatsToBatchInsertOrUpdateCount);
        }
    }
    
    
    
    /// <summary>
    /// Batch inserts or updates link statistics in Redis.
    /// </summary>
    private void BatchInsertOrUpdateLinkStats()
    {
        try
        {
            LinkStatsStruct[] linkStatsToCommit;

            using (_linkStatsLocker.EnterScope())
            {
                // Another thread may have flushed between the threshold check and taking the lock;
                // a zero count means there is nothing left to send.
                if (Interlocked.CompareExchange(ref _linkStatsToBatchInsertOrUpdateCount, 0, 0) == 0)
                {
                    return;
                }

                Interlocked.Exchange(ref _linkStatsToBatchInsertOrUpdateCount, 0);

                linkStatsToCommit = _linkStatsToBatchInsertOrUpdate.ToArray();
                _linkStatsToBatchInsertOrUpdate.Clear();
            }
            if (linkStatsToCommit.Length == 0)
            {
                return;
            }
            var sw = _logTimeTaken ? Stopwatch.StartNew() : null;
            // Each chunk is one batch of up to 2000 entries of 12 commands, so for example 5000
            // entries go out as batches of 2000, 2000 and 1000.
            const int BatchSize = 2000; // RESP pipeline — no per-round-trip cap, bound client buffer memory

            // Chunk so the client-side batch buffer is bounded (one allocation per chunk,
            // not per link). Each chunk still goes out as a single TCP write via the pipeline.
            for (var start = 0; start < linkStatsToCommit.Length; start += BatchSize)
            {
                var end = Math.Min(start + BatchSize, linkStatsToCommit.Length);
                var batch = _database.CreateBatch();
                for (var i = start; i < end; i++)
                {
                    var stats = linkStatsToCommit[i];
                    // A zero href hash would map every such entry onto the single key ending in
                    // ":0", so these are skipped.
                    if (stats.HrefHash == 0) continue;
                    // Pure HASH pipeline: HSET for snapshot identity,
                    // HINCRBY for the additive counters — server applies atomically per command.
                    var h = $"{_linkStatsKeyPrefix}:{stats.HrefHash}";
                    // When.NotExists sets HrefHash only on the first write for this key; every
                    // later batch leaves it as is and only the HINCRBY counters grow.
                    _ = batch.HashSetAsync(h, "HrefHash", stats.HrefHash, When.NotExists);
                    _ = batch.HashIncrementAsync(h, "InternalInlinkCount", 1);
                    _ = batch.HashIncrementAsync(h, "InternalInlinkUrlCount", stats.InternalInlinkUrlCount);
                    _ = batch.HashIncrementAsync(h, "InternalFollowInlinkCount", stats.InternalFollowInlinkCount);
                    _ = batch.HashIncrementAsync(h, "InternalFollowedInlinkUrlCount", stats.InternalFollowedInlinkUrlCount);
                    _ = batch.HashIncrementAsync(h, "InternalNofollowedInlinkUrlCount", stats.InternalNofollowedInlinkUrlCount);
                    _ = batch.HashIncrementAsync(h, "InternalNofollowInlinkCount", stats.InternalNofollowInlinkCount);
                    _ = batch.HashIncrementAsync(h, "InternalFollowContentInlinkCount", stats.InternalFollowContentInlinkCount);
                    _ = batch.HashIncrementAsync(h, "InternalNofollowContentInlinkCount", stats.InternalNofollowContentInlinkCount);
                    _ = batch.HashIncrementAsync(h, "FollowInlinksWithNonDescriptiveText", stats.FollowInlinksWithNonDescriptiveText);
                    // InternalInlinkCount and Total both go up by one for every stats entry,
                    // whatever the follow state or repeat flag.
                    _ = batch.HashIncrementAsync(h, "Total", 1);
                    // JavaScriptLinkCount is incremented like the other counters.
                    _ = batch.HashIncrementAsync(h, "JavaScriptLinkCount", stats.JavaScriptLinkCount);
                    if (_options.DataExpirationDays > 0)
                    {
                        _ = batch.KeyExpireAsync(h, TimeSpan.FromDays(_options.DataExpirationDays));
                    }
                }
                batch.Execute();
            }

            if (_logTimeTaken && sw != null)
            {
                sw.Stop();
            }

            // Blooms are checkpointed only after a stats flush, at most once per minute, see
            // CheckpointBloomsIfDue.
            CheckpointBloomsIfDue();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[LinkSchedulerRedisCache] Failed to batch insert or update link stats");
        }
    }
    
    private void BatchLinks()
    {
        try
        {
            Link[] linksToCommit;
            
            // This uses the same lock as the stats queue, so stats and link flushes never run
            // their snapshot step at the same time.
            using (_linkStatsLocker.EnterScope())
            {
                if (Interlocked.CompareExchange(ref _linkToBatchInsertCount, 0, 0) == 0)
                {
                    return;
                }

                Interlocked.Exchange(ref _linkToBatchInsertCount, 0);
                
                linksToCommit = _linksToBatchInsert.ToArray();
                _linksToBatchInsert.Clear();
            }
            if (linksToCommit.Length == 0)
            {
                return;
            }
            var sw = _logTimeTaken ? Stopwatch.StartNew() : null;
            
            var batch = _database.CreateBatch();
            foreach (var link in linksToCommit)
            {
                // Entries without an anchor hash have no key to write under and are skipped.
                if (link?.HtmlNodeUrlTextHash == null) continue;
                var redisKey = $"{_linksKeyPrefix}:{link.HtmlNodeUrlTextHash.Value}";
                // Each link is a hash keyed by its anchor text hash; a later link with the same
                // hash overwrites these three fields.
                _ = batch.HashSetAsync(redisKey, new []
                {
                    new HashEntry("Location", (int)(link.Location ?? 0)),
                    new HashEntry("IsInternal", link.IsInternal ? 1 : 0),
                    new HashEntry("ContainsBookmark", link.ContainsBookmark == true ? 1 : 0)
                });
                if (_options.DataExpirationDays > 0)
                {
                    _ = batch.KeyExpireAsync(redisKey, TimeSpan.FromDays(_options.DataExpirationDays));
                }
            }
            if (_options.DataExpirationDays > 0)
            {
                _ = batch.KeyExpireAsync(_linksSetKey, TimeSpan.FromDays(_options.DataExpirationDays));
            }
            batch.Execute();

            if (_logTimeTaken && sw != null)
            {
                sw.Stop();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[LinkSchedulerRedisCache] Failed to batch insert links");
        }
    }
    
    private void AddLink(Link link)
    {
        // The anchor hash is recorded in the Redis set without waiting for a reply, so later
        // possible hits in the local anchor filter can be confirmed there.
        _database.SetAdd(_linksSetKey, link.HtmlNodeUrlTextHash.Value, CommandFlags.FireAndForget);
        // The lock makes the counter increment plus Add atomic with the snapshot-and-clear in
        // BatchLinks.
        using (_linkStatsLocker.EnterScope())
        {
            Interlocked.Increment(ref _linkToBatchInsertCount);
            _linksToBatchInsert.Add(link);
        }
    }

    /// <summary>
    /// Checks if the given href hash has already been seen.
    /// </summary>
    private bool HasLinkHrefHashAlreadyBeenSeen(long hrefHash)
    {
        try
        {
            // Check bloom filter first
            if (_options.UseBloomFilter && !CheckBloomFilter(hrefHash))
            {
                AddToBloomFilter(hrefHash);
                return false;
            }
            
            // Only a Redis bloom miss is trusted as "not seen"; a possible hit is confirmed
            // against the Redis set, with retries.
            return _retryPolicy.Execute(() => _database.SetContains(_linkStatsSetKey, hrefHash));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[LinkSchedulerRedisCache] Failed to check if href hash {HrefHash} exists", hrefHash);
            // Errors count as "seen", so a failure can drop a link but never lets a duplicate
            // through.
            return true; // Assume it exists to be safe
        }
    }

    /// <summary>
    /// Checks if the given html node url text hash has already been seen.
    /// </summary>
    private bool HasHtmlNodeUrlTextHashAlreadyBeenSeen(long htmlNodeUrlTextHash)
    {
        try
        {
            return _retryPolicy.Execute(() => _database.SetContains(_linksSetKey, htmlNodeUrlTextHash));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[LinkSchedulerRedisCache] Failed to check if html node hash {Hash} exists", htmlNodeUrlTextHash);
            return true; // Assume it exists to be safe
        }
    }

    /// <summary>
    /// Clears all Redis data to free memory.
    /// </summary>
    private void ClearRedisData()
    {
        try
        {
            var keysToDelete = new List<RedisKey>();

            // Find all keys matching our prefixes
            var endpoints = _redis.GetEndPoints();
            // Keys are listed from the first endpoint only.
            var server = _redis.GetServer(endpoints[0]);

            var patterns = new[]
            {
                $"{_linkStatsKeyPrefix}:*",
                $"{_linksKeyPrefix}:*",
                $"{_linkStatsSetKey}",
                $"{_linksSetKey}",
                $"{_bloomKey}",
                $"{_anchorBloomCheckpointKey}",
                $"{_hrefBloomCheckpointKey}"
            };

            foreach (var pattern in patterns)
            {
                // SCAN-based enumeration in pages of 500; the exact-name patterns match at most
                // one key each.
                var keys = server.Keys(_database.Database, pattern, pageSize: 500);
                keysToDelete.AddRange(keys);
            }

            if (keysToDelete.Count > 0)
            {
                _database.KeyDelete(keysToDelete.ToArray());
                _logger.Information("[LinkSchedulerRedisCache.ClearRedisData] Cleared {Count} Redis keys to free memory", keysToDelete.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[LinkSchedulerRedisCache] Failed to clear Redis data");
        }
    }
    
    /// <summary>
    /// Initializes the Bloom filter in Redis for efficient existence checks.
    /// </summary>
    private void InitializeBloomFilter()
    {
        try
        {
            // Try to check if Bloom filter commands are available
            var moduleList = _database.Execute("MODULE", "LIST");
            var hasBloomFilter = false;
            
            // MODULE LIST returns an array of flat name/value arrays; the module is found when a
            // "name" entry is followed by "bf".
            if (moduleList.Resp2Type == ResultType.Array)
            {
                var modules = (RedisResult[])moduleList;
                foreach (var module in modules)
                {
                    var moduleInfo = (RedisResult[])module;
                    for (var i = 0; i < moduleInfo.Length - 1; i++)
                    {
                        if (moduleInfo[i].ToString().Equals("name", StringComparison.OrdinalIgnoreCase) &&
                            moduleInfo[i + 1].ToString().Equals("bf", StringComparison.OrdinalIgnoreCase))
                        {
                            hasBloomFilter = true;
                            break;
                        }
                    }
                    if (hasBloomFilter) break;
                }
            }

            if (hasBloomFilter)
            {
                // Initialize/reserve the bloom filter
                _database.Execute("BF.RESERVE", _bloomKey, _options.BloomFilterFalsePositiveRate, _options.BloomFilterExpectedItems);
                _logger.Information("[LinkSchedulerRedisCache.InitializeBloomFilter] Initialized RedisBloom filter for links with {ExpectedItems} expected items", _options.BloomFilterExpectedItems);
            }
            else
            {
                _logger.Warning("[LinkSchedulerRedisCache.InitializeBloomFilter] RedisBloom module not available, falling back to set-only checks");
                // Turning the option off makes HasLinkHrefHashAlreadyBeenSeen skip the Redis bloom
                // and go straight to the set.
                _options.UseBloomFilter = false;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "[LinkSchedulerRedisCache] Failed to initialize Bloom filter, falling back to set-only checks");
            _options.UseBloomFilter = false;
        }
    }

    /// <summary>
    /// Checks if a hash might exist in the Bloom filter.
    /// </summary>
    private bool CheckBloomFilter(long hash)
    {
        try
        {
            var result = _database.Execute("BF.EXISTS", _bloomKey, hash);
            // On any error the hash is reported as possibly present, which sends the caller on to
            // the exact set lookup.
            return (int)result == 1;
        }
        catch
        {
            // If Bloom filter fails, assume it might exist to be safe
            return true;
        }
    }

    /// <summary>
    /// Adds a hash to the Bloom filter.
    /// </summary>
    private void AddToBloomFilter(long hash)
    {
        try
        {
            _database.Execute("BF.ADD", _bloomKey, hash);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "[LinkSchedulerRedisCache.AddToBloomFilter] Failed to add {Hash} to Bloom filter", hash);
        }
    }

    private void RestoreBlooms()
    {
        try
        {
            var anchorBytes = (byte[]?)_database.StringGet(_anchorBloomCheckpointKey);
            // A value of 8 bytes or less is treated as empty and the fresh filter built in the
            // constructor is kept.
            if (anchorBytes != null && anchorBytes.Length > 8)
            {
                _anchorBloom = LocalBloomFilter.Deserialize(anchorBytes);
                _logger.Information("[LinkSchedulerRedisCache.RestoreBlooms] Restored anchor bloom ({Bytes} bytes, ~{Count} items)",
                    anchorBytes.Length, _anchorBloom.ApproximateCount);
            }
            var hrefBytes = (byte[]?)_database.StringGet(_hrefBloomCheckpointKey);
            if (hrefBytes != null && hrefBytes.Length > 8)
            {
                _hrefBloom = LocalBloomFilter.Deserialize(hrefBytes);
                _logger.Information("[LinkSchedulerRedisCache.RestoreBlooms] Restored href bloom ({Bytes} bytes, ~{Count} items)",
                    hrefBytes.Length, _hrefBloom.ApproximateCount);
            }
        }
        catch (Exception ex)
        {
            // A failed restore leaves the freshly built filters, so duplicates from before the
            // restart fall back to the Redis checks.
            _logger.Warning(ex, "[LinkSchedulerRedisCache.RestoreBlooms] Failed to restore bloom filters, starting fresh");
        }
    }

    private void CheckpointBloomsIfDue()
    {
        var now = Environment.TickCount64;
        // Starts at 0, so the first due check after start-up always passes the 60-second test.
        var last = Interlocked.Read(ref _lastBloomCheckpointMs);
        if (now - last < 60_000) return;
        // Only the thread whose compare-exchange swaps in the new time writes the checkpoint; the
        // others return.
        if (Interlocked.CompareExchange(ref _lastBloomCheckpointMs, now, last) != last) return;
        CheckpointBlooms();
    }

    private void CheckpointBlooms()
    {
        try
        {
            var batch = _database.CreateBatch();
            // Both filters are written in one batch, so they go out together and share one round
            // trip.
            _ = batch.StringSetAsync(_anchorBloomCheckpointKey, _anchorBloom.Serialize());
            _ = batch.StringSetAsync(_hrefBloomCheckpointKey, _hrefBloom.Serialize());
            if (_options.DataExpirationDays > 0)
            {
                _ = batch.KeyExpireAsync(_anchorBloomCheckpointKey, TimeSpan.FromDays(_options.DataExpirationDays));
                _ = batch.KeyExpireAsync(_hrefBloomCheckpointKey, TimeSpan.FromDays(_options.DataExpirationDays));
            }
            batch.Execute();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "[LinkSchedulerRedisCache.CheckpointBlooms] Failed to checkpoint bloom filters");
        }
    }
    
    /// <summary>
    /// Sets expiration on Redis keys if data expiration is configured.
    /// </summary>
    private void SetKeyExpiration()
    {
        if (_options.DataExpirationDays <= 0)
        {
            return;
        }

        try
        {
            var expirationTime = TimeSpan.FromDays(_options.DataExpirationDays);
            
            // Expiry here covers the fixed keys that already exist at start-up; keys written
            // later get their expiry when they are written.
            _database.KeyExpire(_linkStatsSetKey, expirationTime);
            _database.KeyExpire(_linksSetKey, expirationTime);
            if (_options.UseBloomFilter)
            {
                _database.KeyExpire(_bloomKey, expirationTime);
            }
            _database.KeyExpire(_anchorBloomCheckpointKey, expirationTime);
            _database.KeyExpire(_hrefBloomCheckpointKey, expirationTime);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "[LinkSchedulerRedisCache] Failed to set key expiration for link scheduler cache");
        }
    }
    

    /// <summary>
    /// Flushes pending batches and checkpoints the Bloom filters.
    /// </summary>
    public void Dispose()
    {
        if (!_isDisposed)
        {
            _logger.Information($"[LinkSchedulerRedisCache.Dispose] Disposing Redis link scheduler cache");
            // The blooms are checkpointed before the final flushes, and the flush itself may
            // checkpoint again if a minute has passed.
            CheckpointBlooms();
            BatchInsertOrUpdateLinkStats();
            BatchLinks();
            // Set only after the flushes, so Dispose is not thread-safe against concurrent calls.
            _isDisposed = true;
        }
    }
}
