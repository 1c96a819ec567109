/*
 * Keeps a per-crawl record in Redis of URI hashes found disallowed, together with each hash's URL,
 * rule and source, and answers whether a given hash is disallowed. Writes go straight to Redis or
 * into a concurrent queue that is flushed when it reaches the batch size, on a five-second timer,
 * or on dispose. Each entry becomes a metadata hash plus a member of one shared set, and reads
 * test set membership, optionally behind a RedisBloom filter that can rule a hash out with one
 * call. The constructor sets up the database, the retry policy and the Bloom setting before any
 * read or write runs.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Polly;
using Polly.Retry;
using StackExchange.Redis;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.Robots.Caching;

public sealed class DisallowedUrisRedisCache : IDisallowedUrisCache, IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Assigned together with _database and _retryPolicy by RedisDatabase, which the constructor
    /// calls first.
    /// </summary>
    private IConnectionMultiplexer _redis = null!;
    private IDatabase _database = null!;
    /// <summary>
    /// Wraps only the two read paths; the write paths call Redis without retries.
    /// </summary>
    private RetryPolicy _retryPolicy = null!;
    private readonly DisallowedUrisRedisCacheOptions _options;
    private readonly long _websiteAuditCrawlId;
    private readonly bool _logTimeTaken;

    // Key prefixes for organization
    private readonly string _hashKeyPrefix;
    private readonly string _setKey;
    private readonly string _bloomKey;

    // Batching
    private readonly ConcurrentQueue<DisallowedUriEntry> _batchQueue;
    /// <summary>
    /// Stays null when batching is off; the queue is still created in that case so the IsEmpty
    /// checks in the flush paths have something to read.
    /// </summary>
    private readonly Timer? _batchTimer;
    private bool _isDisposed;

    // Struct for batching disallowed URIs
    private struct DisallowedUriEntry
    {
        public long UriHash { get; set; }
        public string Url { get; set; }
        public string Rule { get; set; }
        public Dalrotix.Core.Uris.UriSource UriSource { get; set; }
    }

    public DisallowedUrisRedisCache(ILogger logger, DisallowedUrisRedisCacheOptions options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _websiteAuditCrawlId = options.WebsiteAuditCrawlId;
        _logTimeTaken = options.LogTimeTaken;

        // Initialize key prefixes
        _hashKeyPrefix = $"disallowed:{_websiteAuditCrawlId}";
        _setKey = $"disallowed_set:{_websiteAuditCrawlId}";
        _bloomKey = $"disallowed_bloom:{_websiteAuditCrawlId}";

        try
        {
            RedisDatabase();

            // InitializeBloomFilter may switch UseBloomFilter off, and every later check reads
            // that flag, so it must run before any read or write.
            if (_options.UseBloomFilter) InitializeBloomFilter();

            // Initialize batching
            if (_options.EnableBatching)
            {
                _batchQueue = new ConcurrentQueue<DisallowedUriEntry>();
                // The callback runs on a thread-pool thread and can overlap a size-triggered
                // flush; TryDequeue hands each queued entry to exactly one of them.
                _batchTimer = new Timer(FlushBatchCallback, null, 
                    TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            }
            else _batchQueue = new ConcurrentQueue<DisallowedUriEntry>();

            // Set up key expiration policy for the set
            if (_options.DataExpirationDays > 0) SetKeyExpiration();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[DisallowedUrisRedisCache] Failed to initialize Redis disallowed URIs cache");
            // The failure is logged here and rethrown, so no half-built instance reaches the
            // caller.
            throw;
        }
    }

    private void RedisDatabase()
    {
        try
        {
            _database = StaticServiceProvider.Common.RedisDatabase;
            _redis = _database.Multiplexer;

            // Retries ConnectRetry times, 10 ms apart, on any exception; with ConnectRetry 3 a
            // read is tried at most four times before the error reaches the caller's catch.
            _retryPolicy = Policy
                .Handle<Exception>() // Redis may not always be available
                .WaitAndRetry(
                    _options.ConnectRetry,
                    retryAttempt => TimeSpan.FromMilliseconds(10) // Milliseconds between retries
                );

            _logger.Information("[DisallowedUrisRedisCache.RedisDatabase] Successfully connected to Redis at {Host}:{Port} for disallow cache {WebsiteAuditCrawlId}",
                _options.Host, _options.Port, _websiteAuditCrawlId);
        }
        catch (Exception ex)
        {
            _logger.Fatal(ex,
                "[DisallowedUrisRedisCache.RedisDatabase] Error initializing Redis database");
        }
    }

    /// <summary>
    /// Returns the matching rule as well as the verdict; the bool is true only when the hash is a
    /// member of the crawl's set.
    /// </summary>
    public (bool IsDisallowed, string? DisallowedRule) IsDisallowed(long uriHash)
    {
        try
        {
            var stopwatch = _logTimeTaken ? Stopwatch.StartNew() : null;

            // A Bloom filter never gives false negatives, so a miss ends the check without a Redis
            // round trip; a hit may be false and is settled by the script below.
            if (_options.UseBloomFilter && !CheckBloomFilter(uriHash))
            {
                if (_logTimeTaken && stopwatch != null) stopwatch.Stop();
                return (false, null);
            }

            var hashKey = $"{_hashKeyPrefix}:{uriHash}";
            
            // The script runs SISMEMBER and HGET atomically on the server; a hash not in the set
            // gets {0, ''} and is not added (only AddDisallowed writes the set), a member gets
            // {1, rule}.
            RedisResult[] results = _retryPolicy.Execute(() =>
                (RedisResult[])_database.ScriptEvaluate(
                    """
                    local setKey = KEYS[1]
                    local hashKey = KEYS[2]
                    local member = ARGV[1]
                    local isMember = redis.call('SISMEMBER', setKey, member)
                    if isMember == 0 then
                      return {0, ''}
                    end
                    local rule = redis.call('HGET', hashKey, 'rule')
                    if not rule then rule = '' end
                    return {1, rule}
                    """,
                    new RedisKey[] { _setKey, hashKey },
                    new RedisValue[] { uriHash },
                    CommandFlags.DemandMaster)!);

            // A set member whose metadata hash was never written (or has expired) comes back as
            // an empty rule string rather than null.
            bool wasDisallowed = (int)results[0] == 1;
            // A missing second element or a null value both leave the rule null.
            string? rule = results.Length > 1 && !results[1].IsNull ? (string?)results[1] : null;

            if (_logTimeTaken && stopwatch != null) stopwatch.Stop();

            // The rule is dropped for hashes that are not disallowed, so callers get (false, null)
            // in every negative case.
            return (wasDisallowed, wasDisallowed ? rule : null);
        }
        catch (Exception ex)
        {
            // Any failure, including retries running out, reads as "allowed", so a Redis outage
            // never blocks a URI.
            _logger.Error(ex, "[DisallowedUrisRedisCache] Failed to check if URI hash {UriHash} is disallowed", uriHash);
            return (false, null);
        }
    }

    /// <summary>
    /// For performance - just check set membership (no rule retrieval)
    /// </summary>
    public bool IsDisallowedFast(long uriHash)
    {
        try
        {
            // On a Bloom miss the hash goes into the filter but not the set, so the next call for
            // the same hash passes the filter and the set check still reports it as not disallowed.
            if (_options.UseBloomFilter && !CheckBloomFilter(uriHash))
            {
                // Add to Bloom filter for future fast checks
                AddToBloomFilter(uriHash);
                return false;
            }

            // SetContains (SISMEMBER) reads the set without adding, so only a hash AddDisallowed wrote is reported.
            return _retryPolicy.Execute(() => _database.SetContains(_setKey, uriHash));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[DisallowedUrisRedisCache] Failed to fast-check if URI hash {UriHash} is disallowed", uriHash);
            return false;
        }
    }

    /// <summary>
    /// With batching on, the entry is not visible to IsDisallowed until the next flush, up to five
    /// seconds later.
    /// </summary>
    public void AddDisallowed(long urlHash, string url, Dalrotix.Core.Uris.UriSource uriSource, string disallowRule)
    {
        var entry = new DisallowedUriEntry
        {
            UriHash = urlHash,
            Url = url,
            Rule = disallowRule,
            UriSource = uriSource,
        };

        if (_options.EnableBatching)
        {
            _batchQueue.Enqueue(entry);

            // The size check runs after the enqueue, so with BatchSize 100 the hundredth add
            // flushes on the caller's thread.
            if (_batchQueue.Count >= _options.BatchSize) FlushBatch();
        }
        else AddSingleEntry(entry);
    }

    private void AddSingleEntry(DisallowedUriEntry entry)
    {
        try
        {
            var stopwatch = _logTimeTaken ? Stopwatch.StartNew() : null;

            // Store as hash with metadata
            var hashKey = $"{_hashKeyPrefix}:{entry.UriHash}";
            // The batch sends the hash write and the set add together in one pipeline; it does not
            // make them atomic.
            var batch = _database.CreateBatch();
            _ = batch.HashSetAsync(hashKey,
                [
                    new HashEntry("url", entry.Url),
                    new HashEntry("rule", entry.Rule),
                    new HashEntry("uriSource", (int)entry.UriSource)
                ]);
            _ = batch.SetAddAsync(_setKey, entry.UriHash);
            // Nothing is sent until Execute; the Bloom add and the expiry follow as separate
            // calls.
            batch.Execute();

            if (_options.UseBloomFilter) AddToBloomFilter(entry.UriHash);

            // Set expiration if configured
            if (_options.DataExpirationDays > 0)_database.KeyExpire(hashKey, TimeSpan.FromDays(_options.DataExpirationDays));

            if (_logTimeTaken && stopwatch != null) stopwatch.Stop();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[DisallowedUrisRedisCache] Failed to add disallowed URI {UriHash}", entry.UriHash);
        }
    }

    private void FlushBatch()
    {
        // Cheap early exit for the timer path, skipping the stopwatch and the batch when nothing
        // is queued.
        if (_batchQueue.IsEmpty) return;

        try
        {
            var stopwatch = _logTimeTaken ? Stopwatch.StartNew() : null;

            // Collect all entries to process
            var entries = new List<DisallowedUriEntry>();
            while (_batchQueue.TryDequeue(out var entry)) entries.Add(entry);
            // Another flush running at the same time may have drained the queue between the
            // IsEmpty check and here.
            if (entries.Count == 0) return;

            var batch = _database.CreateBatch();
            // Worked out once so each entry only adds a KeyExpireAsync when an expiry is
            // configured.
            var expiration = _options.DataExpirationDays > 0 
                ? TimeSpan.FromDays(_options.DataExpirationDays) 
                : (TimeSpan?)null;

            foreach (var entry in entries)
            {
                var hashKey = $"{_hashKeyPrefix}:{entry.UriHash}";

                // Add metadata hash
                _ = batch.HashSetAsync(hashKey,
                    [
                        new HashEntry("url", entry.Url),
                        new HashEntry("rule", entry.Rule),
                        new HashEntry("uriSource", (int)entry.UriSource)
                    ]);

                _ = batch.SetAddAsync(_setKey, entry.UriHash);

                // Set expiration if configured
                if (expiration.HasValue)
                    _ = batch.KeyExpireAsync(hashKey, expiration.Value);
            }

            // Sends every queued command for all entries in one round trip.
            batch.Execute();

            // Add to bloom filter if enabled
            if (_options.UseBloomFilter && entries.Count > 0)
            {
                // BF.MADD takes the key followed by the items, so three entries give a four-slot
                // array: key, h1, h2, h3.
                var hashes = new object[entries.Count + 1];
                hashes[0] = _bloomKey;
                for (int i = 0; i < entries.Count; i++) hashes[i + 1] = entries[i].UriHash;

                _database.Execute("BF.MADD", hashes);
            }

            if (_logTimeTaken && stopwatch != null) stopwatch.Stop();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[DisallowedUrisRedisCache] Failed to flush batch of disallowed URIs");
        }
    }

    /// <summary>
    /// Timer callback; the state argument is not used.
    /// </summary>
    private void FlushBatchCallback(object? state)
    {
        if (!_batchQueue.IsEmpty) FlushBatch();
    }

    private void InitializeBloomFilter()
    {
        try
        {
            // Try to initialize RedisBloom filter
            // First, check if RedisBloom module is loaded
            var modules = _database.Execute("MODULE", "LIST");
            // The module list is matched as text: any module entry containing "bf", in any case,
            // counts as RedisBloom being loaded.
            var hasBloom = modules?.ToString()?.Contains("bf", StringComparison.OrdinalIgnoreCase) ?? false;
            
            if (hasBloom)
            {
                // Reserve the Bloom filter with expected capacity
                _database.Execute("BF.RESERVE", _bloomKey, 
                    _options.BloomFilterFalsePositiveRate, 
                    _options.BloomFilterExpectedItems);
                
                _logger.Information("[DisallowedUrisRedisCache.InitializeBloomFilter] Initialized RedisBloom filter for disallowed URIs with {ExpectedItems} expected items", _options.BloomFilterExpectedItems);
            }
            else
            {
                _logger.Warning("[DisallowedUrisRedisCache.InitializeBloomFilter] RedisBloom module not available, falling back to set-only checks");
                // Turning the option off makes every later read and write skip the filter, leaving
                // the set as the only source of truth.
                _options.UseBloomFilter = false;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, $"[DisallowedUrisRedisCache] Failed to initialize Bloom filter, falling back to set-only checks");
            _options.UseBloomFilter = false;
        }
    }

    private bool CheckBloomFilter(long uriHash)
    {
        try
        {
            var result = _database.Execute("BF.EXISTS", _bloomKey, uriHash);
            // BF.EXISTS returns 1 when the item may be present and 0 when it is surely absent.
            return (int)result == 1;
        }
        catch
        {
            // If Bloom filter fails, assume the URI might exist and check the set
            return true;
        }
    }

    /// <summary>
    /// Failures are only logged; a hash missing from the filter would then be reported as not
    /// disallowed by reads that trust a Bloom miss.
    /// </summary>
    private void AddToBloomFilter(long uriHash)
    {
        try
        {
            _database.Execute("BF.ADD", _bloomKey, uriHash);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "[DisallowedUrisRedisCache.AddToBloomFilter] Failed to add {UriHash} to Bloom filter", uriHash);
        }
    }

    private void SetKeyExpiration()
    {
        // Repeats the caller's check so the method is harmless if called on its own.
        if (_options.DataExpirationDays <= 0) return;

        try
        {
            var expiration = TimeSpan.FromDays(_options.DataExpirationDays);
            // Redis EXPIRE has no effect on a key that does not exist yet, so the set gets its
            // expiry only if it was already written for this crawl id.
            _database.KeyExpire(_setKey, expiration);

            if (_options.UseBloomFilter) _database.KeyExpire(_bloomKey, expiration);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "[DisallowedUrisRedisCache] Failed to set key expiration for disallowed URIs cache");
        }
    }

    /// <summary>
    /// Calling Dispose again does nothing, because of _isDisposed.
    /// </summary>
    public void Dispose()
    {
        if (!_isDisposed)
        {
            _logger.Information("[DisallowedUrisRedisCache.Dispose] Disposing Redis disallowed URIs cache");

            // Flush any remaining batched items
            if (_options.EnableBatching)
            {
                // The final flush runs before the timer is disposed, so entries queued since the
                // last tick are written.
                FlushBatch();
                _batchTimer?.Dispose();
            }
            
            _isDisposed = true;
        }
    }
}
