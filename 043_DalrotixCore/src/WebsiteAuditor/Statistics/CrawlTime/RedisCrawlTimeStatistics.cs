/*
 * Records per-crawl duplicate-detection data in Redis and reads it back as streams of duplicate
 * groups. Each tracked content hash adds the URL hash to a HyperLogLog for an approximate
 * distinct-URL count and, while below a size cap, to a plain set of exact URL hashes. Resource
 * keys hold a string count that is read back and parsed together with the key name. The streaming
 * methods scan one server's keys by prefix, gather them into batches, issue each batch's Redis
 * reads concurrently and block until all finish before yielding. Every tracking call bumps a
 * shared counter that triggers a background flush of the crawl statistics JSON at a threshold, and
 * disposal flushes synchronously.
 */
using System.Text.Json;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Serilog;
using StackExchange.Redis;

namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;

/// <summary>
/// Redis-backed implementation of CrawlTimeStatistics.
/// Async operations with memory-efficient streaming.
/// </summary>
public sealed class RedisCrawlTimeStatistics : CrawlTimeStatistics
{
    /// <summary>
    /// Every key written here gets this lifetime, refreshed on each write, so an idle crawl's data
    /// leaves Redis 14 days after its last update.
    /// </summary>
    private const int DaysToExpireData = 14;
    /// <summary>
    /// Serves as the default for the URL cap, flush threshold and batch size, and as the logging
    /// interval for key counts in StreamDuplicateContentCounts.
    /// </summary>
    private const int DefaultBatchSize = 1_000;
    
    private readonly ILogger _logger;
    private readonly IConnectionMultiplexer _redis;
    private readonly IDatabase _db;
    private readonly long _websiteAuditCrawlId;
    /// <summary>
    /// Upper bound on the exact URL set stored per content hash. Above it only the HyperLogLog
    /// keeps growing, and ProcessContentBatch uses the same bound to decide whether a set's size
    /// can be taken as exact.
    /// </summary>
    private readonly int _maxUrlListSize;
    /// <summary>
    /// Number of keys requested per SCAN page and gathered before one batch of concurrent reads.
    /// </summary>
    private readonly int _batchSize;
    private readonly string _resourceHashPrefix;
    private readonly string _contentHashPrefix;
    private readonly string _contentHashUrlsPrefix;
    private readonly string _crawlStatisticsKey;
    
    /// <summary>
    /// Guards only the check-and-reset of the operation counter. The Redis writes in FlushAsync
    /// happen outside it because a lock cannot be held across an await.
    /// </summary>
    private readonly Lock _flushLock = new();
    private readonly int _flushThreshold;
    /// <summary>
    /// Shared between tracking threads, which use Interlocked.Increment, and FlushAsync, which
    /// resets it under the lock.
    /// </summary>
    private int _operationsSinceLastFlush;
    
    public RedisCrawlTimeStatistics(
        ILogger logger,
        IConnectionMultiplexer redis,
        long websiteAuditCrawlId,
        IWebsiteAuditorConfiguration? configuration = null,
        int maxUrlListSize = DefaultBatchSize,
        int flushThreshold = DefaultBatchSize,
        int batchSize = DefaultBatchSize)
        : base(logger, configuration)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
        // The database handle is obtained once and reused for every command.
        _db = _redis.GetDatabase();
        _websiteAuditCrawlId = websiteAuditCrawlId;
        _maxUrlListSize = maxUrlListSize;
        _flushThreshold = flushThreshold;
        _batchSize = batchSize;
        
        // All keys are namespaced by crawl id, so scans with these prefixes see only this crawl's
        // data.
        _resourceHashPrefix = $"crawl:{_websiteAuditCrawlId}:hash:resource:";
        _contentHashPrefix = $"crawl:{_websiteAuditCrawlId}:hash:content:";
        // The URL-set prefix begins with the content prefix, so any scan of
        // "{_contentHashPrefix}*" also returns these set keys. The scanning methods filter them
        // out by their ":urls:" segment.
        _contentHashUrlsPrefix = $"crawl:{_websiteAuditCrawlId}:hash:content:urls:";
        _crawlStatisticsKey = $"crawl:{_websiteAuditCrawlId}:statistics";
    }
    
    /// <summary>
    /// Tracks a content hash.
    /// </summary>
    public override void TrackContentHash(long bodyTextHash, long urlHash, string? hrefLang = null)
        => TrackContentHashInternal(bodyTextHash, urlHash, hrefLang, ContentHashType.BodyText);
    
    /// <summary>
    /// Tracks a title hash.
    /// </summary>
    public override void TrackTitleHash(long titleHash, long urlHash, string? hrefLang = null)
        => TrackContentHashInternal(titleHash, urlHash, hrefLang, ContentHashType.Title);
    
    /// <summary>
    /// Tracks a meta description hash.
    /// </summary>
    public override void TrackMetaDescriptionHash(long metaDescriptionHash, long urlHash, string? hrefLang = null)
        => TrackContentHashInternal(metaDescriptionHash, urlHash, hrefLang, ContentHashType.MetaDescription);
    
    /// <summary>
    /// Tracks an H1 hash.
    /// </summary>
    public override void TrackH1Hash(long h1Hash, long urlHash, string? hrefLang = null)
        => TrackContentHashInternal(h1Hash, urlHash, hrefLang, ContentHashType.H1);
    
    /// <summary>
    /// Tracks a combined title + meta description hash.
    /// Only valid when both title AND meta description exist.
    /// </summary>
    public override void TrackTitleAndMetaDescriptionHash(long titleHash, long metaDescriptionHash, long urlHash, string? hrefLang = null)
    {
        // The combined hash is computed deterministically, so identical title/description pairs
        // map to the same key in every process run.
        var combinedHash = ContentHashCombiner.CombineTitleAndMetaDescription(titleHash, metaDescriptionHash);
        TrackContentHashInternal(combinedHash, urlHash, hrefLang, ContentHashType.TitleAndMetaDescription);
    }
    
    /// <summary>
    /// Internal method for tracking content hashes.
    /// </summary>
    private void TrackContentHashInternal(long hash, long urlHash, string? hrefLang, ContentHashType type)
    {
        try
        {
            // A null hrefLang is stored as the literal segment "none", so every key has the same
            // number of colon-separated parts. ProcessContentBatch maps "none" back to null.
            var hrefLangKey = hrefLang ?? "none";
            
            // Track HLL count for all pages
            var countKey = $"{_contentHashPrefix}{type}:{hash}:{hrefLangKey}";
            // The HyperLogLog keeps an approximate count of distinct URL hashes for this hash,
            // type and language, so adding the same URL twice does not raise the count.
            // Fire-and-forget means write errors are not reported here.
            _db.HyperLogLogAdd(countKey, urlHash.ToString(), CommandFlags.FireAndForget);
            _db.KeyExpire(countKey, TimeSpan.FromDays(DaysToExpireData), CommandFlags.FireAndForget);
            
            // Track additional URLs if under limit
            var urlsKey = $"{_contentHashUrlsPrefix}{type}:{hash}:{hrefLangKey}";
            // This length read is a blocking round trip, unlike the writes around it. It decides
            // whether the exact set still has room.
            var currentSize = _db.SetLength(urlsKey);
            // Example with the default cap of 1,000: a set with 999 members accepts the next URL
            // hash and one with 1,000 does not, while the HyperLogLog keeps counting either way.
            if (currentSize < _maxUrlListSize)
            {
                _db.SetAdd(urlsKey, urlHash, CommandFlags.FireAndForget);
                _db.KeyExpire(urlsKey, TimeSpan.FromDays(DaysToExpireData), CommandFlags.FireAndForget);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[RedisCrawlTimeStatistics] Error tracking content hash");
            // Rethrowing after logging lets the caller see the failure, and the finally block
            // still counts the attempt.
            throw;
        }
        finally
        {
            // Runs for successful and failed calls alike, so each tracking call moves the counter
            // toward the auto-flush threshold.
            IncrementOperationCount();
        }
    }
    
    /// <summary>
    /// Streams resource duplicate counts using batched GETs.
    /// </summary>
    public override IEnumerable<KeyValuePair<ResourceHashKey, int>> StreamDuplicateResourceCounts(
        CancellationToken cancellationToken = default)
    {
        // SCAN runs against the server of the first configured endpoint only.
        var server = _redis.GetServer(_redis.GetEndPoints().First());
        var pattern = $"{_resourceHashPrefix}*";
        var streamedCount = 0;
        
        var batch = new List<RedisKey>(_batchSize);
        
        // server.Keys pages through SCAN lazily, pulling up to _batchSize keys per round trip.
        // Because this method is an iterator, nothing runs until the caller enumerates it.
        foreach (var key in server.Keys(pattern: pattern, pageSize: _batchSize))
        {
            if (cancellationToken.IsCancellationRequested)
                yield break;
            
            batch.Add(key);
            
            // A full batch has its reads issued together and its results yielded before scanning
            // resumes, so at most one batch of keys is held at a time.
            if (batch.Count >= _batchSize)
            {
                foreach (var item in ProcessResourceBatch(batch, cancellationToken))
                {
                    streamedCount++;
                    yield return item;
                }
                
                batch.Clear();
            }
        }
        
        // Process remaining
        if (batch.Count > 0)
        {
            // Keys left after the last full batch, fewer than _batchSize, are read here.
            foreach (var item in ProcessResourceBatch(batch, cancellationToken))
            {
                streamedCount++;
                yield return item;
            }
        }
        
        // Logged only when the caller enumerates to the end; an early stop or cancellation skips
        // it.
        _logger.Information("[RedisCrawlTimeStatistics] Streamed {Count} duplicate resource hashes", streamedCount);
    }
    
    /// <summary>
    /// Processes a batch of resource hash keys using parallel GETs.
    /// </summary>
    private IEnumerable<KeyValuePair<ResourceHashKey, int>> ProcessResourceBatch(
        List<RedisKey> keys, 
        CancellationToken cancellationToken)
    {
        if (keys.Count == 0)
            yield break;
        
        // Fetch all counts
        var tasks = new Task<RedisValue>[keys.Count];
        var redisKeys = new RedisKey[keys.Count];
        
        for (int i = 0; i < keys.Count; i++)
        {
            redisKeys[i] = keys[i];
            // All GETs are started before any is waited on, so a batch costs roughly one round
            // trip instead of one per key.
            tasks[i] = _db.StringGetAsync(keys[i]);
        }
        
        // Blocks the enumerating thread until every GET of the batch completes. A faulted GET
        // surfaces here as an AggregateException.
        Task.WaitAll(tasks.Cast<Task>().ToArray());
        
        // Parse and yield duplicates
        for (int i = 0; i < redisKeys.Length; i++)
        {
            if (cancellationToken.IsCancellationRequested)
                break;
            
            var result = tasks[i].Result;
            // Keys that expired or were removed between the scan and the GET return no value and
            // are skipped.
            if (!result.HasValue)
                continue;
            
            // The stored string is read as the total number of occurrences, so a count of 0 or 1
            // means no duplicate.
            var count = (int)result;
            if (count <= 1)
                continue;
            
            // Parse key: resource:contentType:size:ratio:lastModified
            // stored as "resource:jpeg:149841:2.0:1760307019"
            var keyString = redisKeys[i].ToString();
            // Example: "crawl:7:hash:resource:X:2048:1.5:100" splits into eight parts, with index
            // 4 parsed as the content type, size 2048, ratio 1.5 and last-modified 100. Keys with
            // fewer parts are skipped.
            var parts = keyString.Split(':');
            if (parts.Length < 8) // need crawl:id:hash:resource:type:size:ratio:lastModified
                continue;
            
            var contentType = Enum.Parse<Dalrotix.Core.Http.ContentType>(parts[4]);
            var size = long.Parse(parts[5]);
            var ratio = decimal.Parse(parts[6]);
            var lastMod = long.Parse(parts[7]);
            
            var hashKey = new ResourceHashKey(size, ratio, lastMod, contentType);
            // Example: a stored count of 3 yields 2 duplicates.
            var duplicateCount = count - 1; // count includes the original, so duplicates = count - 1
            yield return new KeyValuePair<ResourceHashKey, int>(hashKey, duplicateCount);
        }
    }

    /// <summary>
    /// Streams duplicate content counts using batched HyperLogLog counts
    /// and Task.WaitAll for parallel SET retrieval (same pattern as ProcessResourceBatch).
    /// Key difference from resources: content keys don't have URL hashes embedded in them,
    /// so we parse the content hash from the key and then fetch associated URLs via SMEMBERS.
    /// </summary>
    public override IEnumerable<KeyValuePair<ContentHashKey, DuplicateContentInfo>> StreamDuplicateContentCounts(
        bool hasHreflang,
        Action<string>? logMessage = null,
        CancellationToken cancellationToken = default)
    {
        var endpoints = _redis.GetEndPoints();
        _logger.Information("[RedisCrawlTimeStatistics] Found {EndpointCount} Redis endpoints", endpoints.Length);
        
        foreach (var endpoint in endpoints)
        {
            _logger.Information("[RedisCrawlTimeStatistics] Processing endpoint: {Endpoint}", endpoint);
        }
        
        // As in StreamDuplicateResourceCounts, only the first endpoint's server is scanned. The
        // loop above only logs the endpoints.
        var server = _redis.GetServer(endpoints.First());
        _logger.Information("[RedisCrawlTimeStatistics] Got server: {Endpoint}, IsConnected: {IsConnected}", 
            server.EndPoint, server.IsConnected);
        
        // This pattern also matches URL-set keys under the nested ":urls:" prefix, which the loop
        // skips.
        var pattern = $"{_contentHashPrefix}*";
        _logger.Information("[RedisCrawlTimeStatistics] Starting scan with pattern: {Pattern}", pattern);
        
        var processedPages = 0;
        var duplicateFound = 0;
        var contentHashedPageCount = 0;
        var batch = new List<RedisKey>(_batchSize);
        var firstKeyReceived = false;
        logMessage?.Invoke("fetching duplicate content hashes");
        var urlHashKeyCount = 0;
        
        foreach (var key in server.Keys(pageSize: _batchSize, pattern: pattern))
        {
            if (!firstKeyReceived)
            {
                _logger.Information("[RedisCrawlTimeStatistics] First key received");
                firstKeyReceived = true;
            }
            
            if (cancellationToken.IsCancellationRequested)
                yield break;
            
            // URL-set keys are counted for logging but never batched. Only HyperLogLog keys reach
            // ProcessContentBatch, which derives the matching set key itself.
            if (key.ToString().Contains(":urls:"))
            {
                if (++urlHashKeyCount % DefaultBatchSize == 0)
                    _logger.Information("[RedisCrawlTimeStatistics] found {Count} URL keys", urlHashKeyCount);
                continue;
            }
            
            contentHashedPageCount++;
            
            batch.Add(key);
            
            // Progress goes to the caller every 10,000 content keys and to the logger every 1,000,
            // independent of the batch size.
            if (contentHashedPageCount % 10000 == 0)
                logMessage?.Invoke($"found {contentHashedPageCount:N0} content hashes...");
            
            if (contentHashedPageCount % DefaultBatchSize == 0)
                _logger.Information("[RedisCrawlTimeStatistics] found {Count} content hashes...", contentHashedPageCount);
            
            if (batch.Count >= _batchSize)
            {
                // Log batch completion
                logMessage?.Invoke($" processing ({contentHashedPageCount:N0} content hashes and found {processedPages:N0} duplicates)");
                
                // ProcessContentBatch returns a fully built list, unlike the lazy resource path,
                // so all of a batch's reads finish before its first item is yielded.
                var batchResults = ProcessContentBatch(batch, cancellationToken);
                
                foreach (var item in batchResults)
                {
                    // processedPages counts duplicate groups, while duplicateFound adds up each
                    // group's URL count; the final message reports both.
                    processedPages++;
                    duplicateFound += item.Value.Count;
                    yield return item;
                }
                
                batch.Clear();
                // The logged figure is the number of duplicate groups found in this batch.
                _logger.Information("[RedisCrawlTimeStatistics] Batch complete ({Count} duplicates found), resuming key iteration", batchResults.Count);
            }
        }
        
        // Process remaining
        if (batch.Count > 0)
        {
            logMessage?.Invoke($" processing ({contentHashedPageCount:N0} content hashes and found {processedPages:N0} duplicates)");
            
            // Leftover keys below a full batch go through the same three-step read.
            var finalBatchResults = ProcessContentBatch(batch, cancellationToken);
            
            foreach (var item in finalBatchResults)
            {
                processedPages++;
                duplicateFound += item.Value.Count;
                yield return item;
            }
            
            _logger.Information("[RedisCrawlTimeStatistics] Final batch complete ({Count} duplicates found)", finalBatchResults.Count);
        }
        
        // Reached only when enumeration runs to completion, since cancellation exits earlier
        // through yield break.
        logMessage?.Invoke($"Complete - {processedPages:N0} duplicates across {duplicateFound:N0} URLs");
    }

    /// <summary>
    /// Processes a batch of content hash keys.
    /// Step 1: HyperLogLog counts in parallel via async tasks + WaitAll.
    /// Step 2: Filter to keys with count > 1 (duplicates only).
    /// Step 3: SMEMBERS for qualifying duplicates in parallel via async tasks + WaitAll.
    /// </summary>
    private List<KeyValuePair<ContentHashKey, DuplicateContentInfo>> ProcessContentBatch(
        List<RedisKey> keys, 
        CancellationToken cancellationToken)
    {
        var results = new List<KeyValuePair<ContentHashKey, DuplicateContentInfo>>();
        
        if (keys.Count == 0)
            return results;
        
        _logger.Information("[ProcessContentBatch] Starting HLL batch of {Count} keys", keys.Count);
        
        // --- Phase 1: Fetch all counts in parallel ---
        var countTasks = new Task<long>[keys.Count];
        var redisKeys = new RedisKey[keys.Count];
        
        for (int i = 0; i < keys.Count; i++)
        {
            redisKeys[i] = keys[i];
            // Every PFCOUNT is issued at once, and each returns the approximate number of distinct
            // URL hashes under one key.
            countTasks[i] = _db.HyperLogLogLengthAsync(keys[i]);
        }
        
        _logger.Information("[ProcessContentBatch] Waiting for HLL tasks");
        // Blocks until all counts arrive. Faulted tasks make this throw an AggregateException.
        Task.WaitAll(countTasks.Cast<Task>().ToArray());
        _logger.Information("[ProcessContentBatch] HLL tasks complete");
        
        // Each cancellation check returns the list built so far: empty before the last phase and
        // partial during it.
        if (cancellationToken.IsCancellationRequested)
            return results;
        
        // --- Phase 2: Filter to duplicates only (count > 1) ---
        var duplicateCandidates = new List<(int count, ContentHashKey contentKey, string urlsKey)>();
        
        for (int i = 0; i < keys.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
                return results;
            
            // An approximate count of 1 or less means only one URL carries this hash, so the key
            // is not a duplicate.
            var count = (int)countTasks[i].Result;
            if (count <= 1)
            {
                continue;
            }
            
            // Parse the content hash key to identify the urls key
            // Format: content:{contentType}:{hash}:{hrefLangKey}
            var keyString = redisKeys[i].ToString();
            // Example: "crawl:42:hash:content:Title:-981:none" splits into seven parts. They give
            // type "Title" at index 4, hash -981 at index 5 and language "none" at index 6, which
            // becomes a null hrefLang.
            var parts = keyString.Split(':');
            if (parts.Length < 7) // need crawl:id:hash:content:type:hash:hrefLang
            {
                continue;
            }
            
            var contentTypeStr = parts[4];
            var contentHash = long.Parse(parts[5]);
            var hrefLangKey = parts[6];
            var hrefLang = hrefLangKey == "none" ? null : hrefLangKey;
            
            var contentType = System.Enum.Parse<ContentHashType>(contentTypeStr);
            var contentKey = new ContentHashKey(contentHash, hrefLang, contentType);
            // The set key is rebuilt in the same format TrackContentHashInternal writes, since the
            // enum name round-trips through ToString and Enum.Parse.
            var urlsKey = $"{_contentHashUrlsPrefix}{contentType}:{contentHash}:{hrefLangKey}";
            
            duplicateCandidates.Add((count, contentKey, urlsKey));
        }
        
        // With no candidates the URL-set reads are skipped entirely.
        if (duplicateCandidates.Count == 0)
            return results;
        
        // --- Phase 3: Fetch URL sets in parallel for qualifying duplicates ---
        var urlTasks = new Task<RedisValue[]>[duplicateCandidates.Count];
        var originalCountMeta = new (int count, ContentHashKey key)[duplicateCandidates.Count];
        
        for (int i = 0; i < duplicateCandidates.Count; i++)
        {
            var candidate = duplicateCandidates[i];
            // SMEMBERS for each candidate is started together with the others. Index i links each
            // task to its count and key in originalCountMeta.
            urlTasks[i] = _db.SetMembersAsync(candidate.urlsKey);
            originalCountMeta[i] = (candidate.count, candidate.contentKey);
        }
        
        _logger.Information("[ProcessContentBatch] Waiting for URL tasks");
        Task.WaitAll(urlTasks.Cast<Task>().ToArray());
        _logger.Information("[ProcessContentBatch] URL tasks complete");
        
        if (cancellationToken.IsCancellationRequested)
            return results;
        
        // --- Phase 4: Materialize results ---
        for (int i = 0; i < duplicateCandidates.Count; i++)
        {
            if (cancellationToken.IsCancellationRequested)
                return results;
            
            // A set key that no longer exists comes back as an empty array.
            var urlMembers = urlTasks[i].Result;
            var urlHashes = new List<long>(urlMembers.Length);
            foreach (var urlHash in urlMembers)
                urlHashes.Add((long)urlHash);
            
            var meta = originalCountMeta[i];
            var resultCount = meta.count;
            
            // A non-empty set below the cap was never truncated, so its size is exact and replaces
            // the estimate. A set at the cap may have missed URLs, so the larger of estimate and
            // set size is used. With cap 1,000, an estimate of 4 and a set of 4 give 4, while an
            // estimate of 5,300 and a set of 1,000 give 5,300.
            if (urlHashes.Count > 0)
            {
                if (urlHashes.Count < _maxUrlListSize)
                    resultCount = urlHashes.Count;
                else
                    resultCount = Math.Max(meta.count, urlHashes.Count);
            }
            
            // With an empty set the HyperLogLog estimate stands and UrlHashes is null rather than
            // an empty list.
            results.Add(new KeyValuePair<ContentHashKey, DuplicateContentInfo>(
                meta.key,
                new DuplicateContentInfo
                {
                    Count = resultCount,
                    UrlHashes = urlHashes.Count > 0 ? urlHashes : null
                }));
        }
        
        return results;
    }

    /// <summary>
    /// Counts the distinct URLs tracked under any content hash: the content HyperLogLogs are
    /// merged into a temporary key, whose length is the estimate.
    /// </summary>
    public override int GetTrackedUrlCount()
    {
        // Uses the same single-server scan as the streaming methods.
        var server = _redis.GetServer(_redis.GetEndPoints().First());
        // The temporary union key itself matches the content prefix, so the scan skips it
        // explicitly along with the URL-set keys.
        var unionKey = (RedisKey)$"{_contentHashPrefix}tracked-urls";
        var batch = new List<RedisKey>(_batchSize);
        // Deleting first keeps a leftover union from an earlier call from inflating the result.
        _db.KeyDelete(unionKey);

        foreach (var key in server.Keys(pattern: $"{_contentHashPrefix}*", pageSize: _batchSize))
        {
            if (key.ToString().Contains(":urls:") || key == unionKey)
                continue;

            batch.Add(key);
            if (batch.Count >= _batchSize)
            {
                // Listing the union key among the sources carries earlier batches' totals into
                // each merge, so every batch adds to one running union.
                batch.Add(unionKey);
                _db.HyperLogLogMerge(unionKey, batch.ToArray());
                batch.Clear();
            }
        }

        // The final merge takes the leftover keys. With no content keys at all the union stays
        // empty and the count is 0.
        batch.Add(unionKey);
        _db.HyperLogLogMerge(unionKey, batch.ToArray());
        // The result is a HyperLogLog estimate of distinct URL hashes across all types and
        // languages, not an exact count.
        var count = _db.HyperLogLogLength(unionKey);
        // The union key is removed again so it never lingers among the crawl's content keys.
        _db.KeyDelete(unionKey);
        return (int)count;
    }

    /// <summary>
    /// Loads state from Redis.
    /// </summary>
    public override async Task LoadStateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var data = await _db.StringGetAsync(_crawlStatisticsKey).ConfigureAwait(false);
            // A missing or empty value leaves the current CrawlStatistics in place.
            if (!data.IsNullOrEmpty)
            {
                var crawlStats = JsonSerializer.Deserialize<CrawlStatistics>(data.ToString());
                // Stored statistics with zero URLs are ignored, matching FlushAsync, which never
                // writes them.
                if (crawlStats != null && crawlStats.Urls > 0)
                    this.CrawlStatistics = crawlStats;
            }
            
            _logger.Information("[RedisCrawlTimeStatistics] State automatically available in Redis");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[RedisCrawlTimeStatistics] Error loading CrawlStatistics from Redis");
            throw;
        }
    }
    
    /// <summary>
    /// Clears statistics (no-op for Redis - auto-managed).
    /// </summary>
    public override Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // Keys are removed by their 14-day expiry rather than here.
        _logger.Debug("[RedisCrawlTimeStatistics] Nothing to clear");
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Flushes CrawlStatistics to Redis.
    /// </summary>
    public override async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        lock (_flushLock)
        {
            // With nothing tracked since the last flush there is nothing new to persist, so later
            // overlapping auto-flush tasks return here.
            if (_operationsSinceLastFlush == 0)
                return;
            
            _logger.Debug("[RedisCrawlTimeStatistics] Flushing {Operations} operations to persistence",
                _operationsSinceLastFlush);
            
            // The counter is zeroed inside the lock and before the write, so a failed write does
            // not leave those operations counted for a retry.
            _operationsSinceLastFlush = 0;
        }
        
        try
        {
            // Empty statistics are never written, so LoadStateAsync never reads back a zero-URL
            // record.
            if (CrawlStatistics.Urls == 0)
                return;
            
            var json = JsonSerializer.Serialize(CrawlStatistics);
            // The JSON replaces any previous value, and the expiry is reset to the same 14-day
            // lifetime as the hash keys.
            await _db.StringSetAsync(_crawlStatisticsKey, json).ConfigureAwait(false);
            await _db.KeyExpireAsync(_crawlStatisticsKey,
                    TimeSpan.FromDays(DaysToExpireData))
                .ConfigureAwait(false);
            
            _logger.Debug("[RedisCrawlTimeStatistics] Flush requested - Redis persists automatically");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[RedisCrawlTimeStatistics] Error flushing CrawlStatistics to Redis");
            throw;
        }
    }
    
    /// <summary>
    /// Increments operation counter and triggers auto-flush.
    /// </summary>
    private void IncrementOperationCount()
    {
        // Interlocked keeps the count correct when tracking runs on several threads at once.
        var count = Interlocked.Increment(ref _operationsSinceLastFlush);
        // Each call at or above the threshold starts a flush task. Later tasks find the counter
        // already reset and return, unless new operations arrived in between.
        if (count >= _flushThreshold)
        {
            // The flush runs in the background so tracking callers are not delayed. Its errors are
            // logged here because no one awaits the task.
            _ = Task.Run(async () =>
            {
                try
                {
                    await FlushAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[RedisCrawlTimeStatistics] Error during auto-flush");
                }
            });
        }
    }
    
    /// <summary>
    /// Disposes resources.
    /// </summary>
    public override void Dispose()
    {
        try
        {
            // Blocks until the final flush completes, so statistics tracked since the last
            // threshold are persisted. Failures are logged and not rethrown, so disposal always
            // completes.
            FlushAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[RedisCrawlTimeStatistics] Error flushing during disposal");
        }
    }
}
