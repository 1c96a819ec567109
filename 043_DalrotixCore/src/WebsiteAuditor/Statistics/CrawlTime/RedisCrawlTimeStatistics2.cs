/*
 * Keeps crawl-time duplicate statistics in Redis, namespaced by crawl ID. Each content-hash call
 * adds the URL hash to a HyperLogLog for that content hash, and adds it to a capped set of sample
 * URL hashes. The streaming methods SCAN the first endpoint's keys in batches, pipeline reads per
 * batch, parse the fields back out of each key name, and yield results lazily. The base class's
 * CrawlStatistics object is persisted separately under one JSON key, on explicit flush, on
 * dispose, or as a background flush once enough tracking operations have built up. Every key
 * written here is given a fourteen-day expiry rather than being deleted.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Serilog;
using Dalrotix.Core.Http;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using StackExchange.Redis;
using ZLinq;

namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;

/// <summary>
/// Production-ready Redis-based implementation using content-specific HyperLogLog keys for duplicate detection.
/// Thread-safe for concurrent URL processing across multiple workers.
/// Memory efficient and scalable.
/// </summary>
public sealed class RedisCrawlTimeStatistics2 : CrawlTimeStatistics
{
    /// <summary>
    /// TTL in days, renewed on every write to a hash key, URL-set key or statistics key, so data
    /// for an active crawl keeps living while idle data lapses.
    /// </summary>
    private const int DaysToExpireData = 14;
    private const int DefaultBatchSize = 100000; // Process keys in batches of 100k (~5-10 MB per batch)
    /// <summary>
    /// Looked up by casting the enum value to int, which requires each ContentHashType value to
    /// equal its position in this array.
    /// </summary>
    private static readonly string[] ContentHashTypeNames = Enum.GetNames<ContentHashType>();
    private static readonly string[] ContentTypeNames = Enum.GetNames<ContentType>();

    // StringBuilder pool for key building to reduce allocations (ThreadLocal handles per-thread reuse)
    private static readonly ThreadLocal<StringBuilder> KeyBuilder =
        new(() => new StringBuilder(128), trackAllValues: false);

    /// <summary>
    /// Guards only the read and reset of the flush counter, not the Redis write that follows.
    /// </summary>
    private readonly Lock _flushLock = new();
    private readonly Serilog.ILogger _logger;
    private readonly IConnectionMultiplexer _redis;
    private readonly IDatabase _db;

    // Redis key prefixes (with crawl ID namespace)
    private readonly long _websiteAuditCrawlId;
    /// <summary>
    /// Cap on how many sample URL hashes each content hash's set may hold; the HyperLogLog keeps
    /// counting past it.
    /// </summary>
    private readonly int _maxUrlListSize;
    private readonly int _batchSize;
    private readonly string _resourceHashPrefix; // crawl:{id}:hash:resource:
    private readonly string _contentHashPrefix; // crawl:{id}:hash:content:
    private readonly string _contentHashUrlsPrefix; // crawl:{id}:hash:content:urls:
    private readonly string _crawlStatisticsKey; // crawl:{id}:statistics
    /// <summary>
    /// Number of tracking operations after which a background flush of CrawlStatistics is started.
    /// </summary>
    private readonly int _flushThreshold;

    // Pre-calculated prefix lengths for performance
    private readonly int _contentHashPrefixLength;
    private readonly int _contentHashUrlsPrefixLength;

    // Flush tracking
    private int _operationsSinceLastFlush;

    /// <summary>
    /// A null logger or multiplexer throws ArgumentNullException; the database handle is taken once
    /// and reused. Example: crawl ID 42 gives the content prefix "crawl:42:hash:content:".
    /// </summary>
    public RedisCrawlTimeStatistics2(
        ILogger logger,
        IConnectionMultiplexer redis,
        long websiteAuditCrawlId,
        IWebsiteAuditorConfiguration? configuration = null,
        int maxUrlListSize = 1_000,
        int flushThreshold = 1_000,
        int batchSize = 100_000)
        : base(logger, configuration)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
        // The same IDatabase handle is shared by all threads that call the tracking methods.
        _db = _redis.GetDatabase();
        _websiteAuditCrawlId = websiteAuditCrawlId;
        _maxUrlListSize = maxUrlListSize;
        _flushThreshold = flushThreshold;
        _batchSize = batchSize;

        // Initialize key prefixes with crawl ID namespace
        _resourceHashPrefix = $"crawl:{_websiteAuditCrawlId}:hash:resource:";
        _contentHashPrefix = $"crawl:{_websiteAuditCrawlId}:hash:content:";
        _contentHashUrlsPrefix = $"crawl:{_websiteAuditCrawlId}:hash:content:urls:";
        _crawlStatisticsKey = $"crawl:{_websiteAuditCrawlId}:statistics";

        // Pre-calculate prefix lengths
        _contentHashPrefixLength = _contentHashPrefix.Length;
        _contentHashUrlsPrefixLength = _contentHashUrlsPrefix.Length;
    }

    #region ICrawlTimeStatistics Implementation

    /// <summary>
    /// All five tracking methods funnel into TrackContentHashInternal, and differ only in the
    /// ContentHashType they pass.
    /// </summary>
    public override void TrackContentHash(long bodyTextHash, long urlHash, string? hrefLang = null)
    {
        TrackContentHashInternal(bodyTextHash, urlHash, hrefLang, ContentHashType.BodyText);
    }

    public override void TrackTitleHash(long titleHash, long urlHash, string? hrefLang = null)
    {
        TrackContentHashInternal(titleHash, urlHash, hrefLang, ContentHashType.Title);
    }

    public override void TrackMetaDescriptionHash(long metaDescriptionHash, long urlHash, string? hrefLang = null)
    {
        TrackContentHashInternal(metaDescriptionHash, urlHash, hrefLang,
            ContentHashType.MetaDescription);
    }

    public override void TrackH1Hash(long h1Hash, long urlHash, string? hrefLang = null)
    {
        TrackContentHashInternal(h1Hash, urlHash, hrefLang, ContentHashType.H1);
    }

    /// <summary>
    /// Because the combined value is tracked under its own type, it gets keys separate from the
    /// standalone Title and MetaDescription keys.
    /// </summary>
    public override void TrackTitleAndMetaDescriptionHash(long titleHash, long metaDescriptionHash, long urlHash,
        string? hrefLang = null)
    {
        // Title and meta description are folded into one deterministic 64-bit value. Pages
        // count as duplicates here only when both parts match.
        var combinedHash = ContentHashCombiner.CombineTitleAndMetaDescription(titleHash, metaDescriptionHash);
        // Shares the same HyperLogLog and URL-set path as the single-field tracking methods.
        TrackContentHashInternal(combinedHash, urlHash, hrefLang, ContentHashType.TitleAndMetaDescription);
    }

    /// <summary>
    /// Build key directly without creating an intermediate key struct.
    /// Uses cached ToString for ContentHashType to avoid enum allocation.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static string BuildKey(string prefix, ContentHashType type, long hash, string? hrefLang)
    {
        // Use ThreadLocal StringBuilder to avoid repeated allocations
        var sb = KeyBuilder.Value!;
        // Clearing resets the thread's reused builder, so no text from the previous key leaks in;
        // the returned string is a fresh copy. Example: prefix "crawl:42:hash:content:", Title,
        // hash -7 and no hrefLang give "crawl:42:hash:content:Title:-7:none".
        sb.Clear();
        sb.Append(prefix);
        sb.Append(ContentHashTypeNames[(int)type]); // Direct array lookup (zero allocation)
        sb.Append(':');
        sb.Append(hash);
        sb.Append(':');
        // A null hrefLang is written as "none", which TryParseContentKey turns back into null; a
        // real hrefLang of "none" comes back as null too.
        sb.Append(hrefLang ?? "none");
        return sb.ToString();
    }

    /// <summary>
    /// Internal tracking that accepts hash type and href lang parameters to avoid duplication.
    /// </summary>
    private void TrackContentHashInternal(long hash, long urlHash, string? hrefLang,
        ContentHashType type)
    {
        // Exceptions are logged and rethrown, but the finally block still counts the call toward
        // the flush threshold.
        try
        {
            // Use HyperLogLog for efficient, scalable counting (no key explosion per URL!)
            var key = BuildKey(_contentHashPrefix, type, hash, hrefLang);
            // The URL hash is the HyperLogLog element, so tracking the same URL twice for one
            // content hash does not raise the estimated count.
            _db.HyperLogLogAdd(key, urlHash);
            // Fire-and-forget does not wait for a reply, so a failed expiry would not raise an
            // exception here.
            _db.KeyExpire(key, TimeSpan.FromDays(DaysToExpireData), CommandFlags.FireAndForget);

            // BONUS: Track which URLs have this content (for sample retrieval)
            // Only add if we haven't hit the limit (prevents unbounded Set growth)
            var urlsKey = BuildKey(_contentHashUrlsPrefix, type, hash, hrefLang);
            // This is a synchronous round trip per call; its result decides whether the sample set
            // may still grow.
            var currentSize = _db.SetLength(urlsKey);
            if (currentSize < _maxUrlListSize)
            {
                // Set semantics drop repeated URL hashes, and the expiry is refreshed only when an
                // add is attempted.
                _db.SetAdd(urlsKey, urlHash, CommandFlags.FireAndForget);
                _db.KeyExpire(urlsKey, TimeSpan.FromDays(DaysToExpireData), CommandFlags.FireAndForget);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[RedisCrawlTimeStatistics2] Error tracking content hash");
            // Rethrow keeps the failure visible to the caller after logging.
            throw;
        }
        finally
        {
            // Runs on success and on failure, and may start a background flush.
            IncrementOperationCount();
        }
    }

    /// <summary>
    /// Lazy iterator: nothing is scanned until enumeration begins. Only the first endpoint's
    /// keyspace is walked, and keys are collected into lists of _batchSize before their values are
    /// fetched.
    /// </summary>
    public override IEnumerable<KeyValuePair<ResourceHashKey, int>> StreamDuplicateResourceCounts(
        CancellationToken cancellationToken = default)
    {
        // Use SCAN cursor for memory-bounded iteration (no .ToArray())
        // SCAN with count hint for server-side batching
        var server = _redis.GetServer(_redis.GetEndPoints().First());
        var pattern = _resourceHashPrefix + "*";

        var duplicateCount = 0;
        var keys = new List<RedisKey>(_batchSize);

        // server.Keys pages through SCAN with pageSize as the count hint, so the full key set is
        // never held at once.
        foreach (var key in server.Keys(pattern: pattern, pageSize: _batchSize))
        {
            if (cancellationToken.IsCancellationRequested)
                yield break;

            keys.Add(key);

            // Process in batches of _batchSize
            // This balances parallelism with Redis connection load
            if (keys.Count >= _batchSize)
            {
                // Each batch's results are yielded before scanning resumes, which keeps memory
                // bounded to one batch.
                foreach (var kvp in ProcessResourceBatch(keys, cancellationToken))
                {
                    duplicateCount++;
                    yield return kvp;
                }

                // The list is reused for the next batch, so its capacity is kept.
                keys.Clear();
            }
        }

        // Process remaining keys
        if (keys.Count > 0)
            foreach (var kvp in ProcessResourceBatch(keys, cancellationToken))
            {
                duplicateCount++;
                yield return kvp;
            }

        // Logged only when enumeration runs to the end; breaking out early or cancelling skips
        // this line.
        _logger.Information("[RedisCrawlTimeStatistics2] Streamed {Count} duplicate resource hashes", duplicateCount);
    }

    /// <summary>
    /// Issues one GET per key without awaiting in between, so the requests are pipelined, and then
    /// blocks until all replies arrive.
    /// </summary>
    private IEnumerable<KeyValuePair<ResourceHashKey, int>> ProcessResourceBatch(List<RedisKey> keys,
        CancellationToken cancellationToken)
    {
        if (keys.Count == 0)
            yield break;

        // Pipeline GET operations
        var tasks = new Task<RedisValue>[keys.Count];
        var validKeys = new RedisKey[keys.Count];

        for (var i = 0; i < keys.Count; i++)
        {
            validKeys[i] = keys[i];
            // validKeys keeps the same index as tasks, so that each reply can be matched to its
            // key name afterwards.
            tasks[i] = _db.StringGetAsync(keys[i]);
        }

        // Use WaitAll for reliable completion before processing results
        Task.WaitAll(tasks.Cast<Task>().ToArray());

        // Process results
        for (var i = 0; i < tasks.Length; i++)
        {
            if (cancellationToken.IsCancellationRequested)
                yield break;

            // Result is safe to read without blocking here because WaitAll has already completed
            // every task.
            var value = tasks[i].Result;
            if (!value.HasValue)
                continue;

            // The stored counter is converted to int; a value that cannot be read as an integer
            // would throw from this conversion.
            var count = (int)value;

            // Counts of 0 or 1 are skipped, and so are keys whose names do not parse. Example: a
            // stored value of 3 yields 2 duplicates.
            if (count > 1 && TryParseResourceKey(validKeys[i].ToString().AsSpan(), out var hashKey))
            {
                // Count includes first occurrence, report duplicates only
                yield return new KeyValuePair<ResourceHashKey, int>(hashKey, count - 1);
            }
        }
    }

    /// <summary>
    /// Optimized key parsing using pre-calculated offsets, avoiding List and Substring allocations.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryParseResourceKey(ReadOnlySpan<char> key, out ResourceHashKey hashKey)
    {
        // Every false return leaves hashKey at its default.
        hashKey = default;

        // RedisCrawlTimeStatistics: {prefix}:{contentType}:{size}:{wordCount}:{hash}
        // Parts: 0=prefix, 1=contentType, 2=size, 3=wordCount, 4=hash

        // Find prefix length end (after 4 colons)
        int fieldStart = 0;
        int colonCount = 0;
        // Stops at the fourth colon, the one that ends the "crawl:{id}:hash:resource:" prefix;
        // fieldStart then points at the content type.
        for (var i = 0; i < key.Length; i++)
        {
            if (key[i] != ':')
                continue;

            colonCount++;
            if (colonCount == 4)
            {
                fieldStart = i + 1;
                break;
            }
        }

        // A key with fewer than four colons cannot carry the fields and is rejected.
        if (colonCount < 4)
            return false;

        var remainder = key.Slice(fieldStart);

        // Part 1: Content type
        var contentTypeEnd = remainder.IndexOf(':');
        if (contentTypeEnd < 0)
            return false;

        if (!Enum.TryParse<ContentType>(remainder.Slice(0, contentTypeEnd), out var contentType))
            return false;
        remainder = remainder.Slice(contentTypeEnd + 1);

        // Part 2: Content size
        var sizeEnd = remainder.IndexOf(':');
        if (sizeEnd < 0)
            return false;

        // Size is parsed as long and word count as decimal, and the text is read with the current
        // culture's number format.
        if (!long.TryParse(remainder.Slice(0, sizeEnd), out var contentSize))
            return false;
        remainder = remainder.Slice(sizeEnd + 1);

        // Part 3: Content words
        var wordsEnd = remainder.IndexOf(':');
        if (wordsEnd < 0)
            return false;

        // Any non-numeric word-count field makes the whole key unparseable, and the key is dropped
        // by the caller.
        if (!decimal.TryParse(remainder.Slice(0, wordsEnd), out var contentWords))
            return false;
        remainder = remainder.Slice(wordsEnd + 1);

        // Part 4: Hash value (rest of string)
        if (!long.TryParse(remainder, out var hashValue))
            return false;

        // The last field is the hash, which takes all the remaining text after the fourth field
        // separator.
        hashKey = new ResourceHashKey(contentSize, contentWords, hashValue, contentType);
        return true;
    }

    /// <summary>
    /// Lazy iterator over the first endpoint's content-hash keys. URL-set keys are skipped, and the
    /// rest are gathered into batches of _batchSize and passed to ProcessContentBatch. Each batch's
    /// list is yielded before scanning resumes. logMessage receives progress text for the caller.
    /// </summary>
    public override IEnumerable<KeyValuePair<ContentHashKey, DuplicateContentInfo>> StreamDuplicateContentCounts(
        bool hasHreflang,
        Action<string>? logMessage = null,
        CancellationToken cancellationToken = default)
    {
        var endpoints = _redis.GetEndPoints();

        _logger.Information("[RedisCrawlTimeStatistics] Found {EndpointCount} Redis endpoints",
            endpoints.Length);
        foreach (var endpoint in endpoints)
            _logger.Information("[RedisCrawlTimeStatistics] Processing endpoint: {Endpoint}", endpoint);

        // Only this first endpoint is scanned, even though every endpoint is logged above.
        var server = _redis.GetServer(endpoints.First());

        _logger.Information("[RedisCrawlTimeStatistics] Got server: {Endpoint}, IsConnected: {IsConnected}",
            server.EndPoint, server.IsConnected);

        // Iterate across all content hash types (BodyText, Title, MetaDescription, H1, etc.)
        var pattern = _contentHashPrefix + "*";

        _logger.Information("[RedisCrawlTimeStatistics] Starting scan with pattern: {Pattern}", pattern);

        // Two-phase approach: scan keys into batches, then process each batch
        // This prevents Redis connection pool overwhelm by interleaving SCAN with batch processing
        var scannedKeys = 0;
        var duplicateGroupCount = 0;
        var urlCount = 0;
        var batchNumber = 0;
        var keys = new List<RedisKey>(_batchSize);
        var foundFirstKey = false;
        var urlKeyCount = 0;

        logMessage?.Invoke("fetching duplicate content hashes");

        // scannedKeys counts every matching key, URL-set keys included, so the progress numbers
        // cover both kinds.
        foreach (var key in server.Keys(pattern: pattern, pageSize: _batchSize))
        {
            scannedKeys++;

            if (!foundFirstKey)
            {
                _logger.Information("[RedisCrawlTimeStatistics] First key received from SCAN");
                foundFirstKey = true;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Warning("[RedisCrawlTimeStatistics] Cancellation requested during key iteration");
                yield break;
            }

            // Skip URL mapping keys - they contain ":urls:" in the key
            if (key.ToString().AsSpan().Contains(":urls:", StringComparison.Ordinal))
            {
                // URL-set keys share the content prefix, because "urls:" comes straight after it,
                // so the pattern matches them too; they are counted but never batched.
                urlKeyCount++;
                if (urlKeyCount % 10000 == 0)
                    _logger.Information("[RedisCrawlTimeStatistics] Skipped {Count} URL keys so far", urlKeyCount);
            }
            else
            {
                keys.Add(key);
            }

            // Progress is reported every 10,000 scanned keys, independent of batch boundaries.
            if (scannedKeys % 10000 == 0)
            {
                logMessage?.Invoke($"found {scannedKeys:N0} content hashes...");
                _logger.Information(
                    "[RedisCrawlTimeStatistics] Scanned {ContentKeys} content keys, {UrlKeys} URL keys",
                    scannedKeys, urlKeyCount);
            }

            // Process immediately when batch reaches size limit (interleaves SCAN with processing)
            if (keys.Count >= _batchSize)
            {
                batchNumber++;
                _logger.Information("[RedisCrawlTimeStatistics] Starting batch {BatchNum} with {Count} keys (total scanned: {Total})",
                    batchNumber, keys.Count, scannedKeys);

                logMessage?.Invoke($" processing ({scannedKeys:N0} content hashes and found {duplicateGroupCount:N0} duplicates)");

                List<KeyValuePair<ContentHashKey, DuplicateContentInfo>> batchResults;
                try
                {
                    // The try cannot wrap a yield return, so the batch is fully materialised into
                    // a list before anything is yielded.
                    batchResults = ProcessContentBatch(keys, cancellationToken);
                }
                catch (Exception ex)
                {
                    // A failed batch loses only its own keys; scanning goes on with a new batch.
                    _logger.Error(ex, "[RedisCrawlTimeStatistics] Error processing batch {BatchNum}", batchNumber);
                    keys.Clear();
                    // keys was cleared just above, so skipping the clear at the loop's end is
                    // harmless.
                    continue; // Skip this batch and continue scanning
                }

                _logger.Information("[RedisCrawlTimeStatistics] Batch {BatchNum} processing complete, yielding {Count} results",
                    batchNumber, batchResults.Count);

                // Yield batch results immediately instead of consuming memory
                var yieldedCount = 0;
                foreach (var kvp in batchResults)
                {
                    duplicateGroupCount++;
                    urlCount += kvp.Value.Count;
                    yieldedCount++;
                    yield return kvp;
                }

                _logger.Information("[RedisCrawlTimeStatistics] Batch {BatchNum} yielded {YieldCount} results, clearing batch and resuming SCAN",
                    batchNumber, yieldedCount);

                // Reached only after the consumer has pulled every result of this batch.
                keys.Clear();
            }
        }

        _logger.Information("[RedisCrawlTimeStatistics] SCAN complete. Total: {ContentKeys} content keys, {UrlKeys} URL keys",
            scannedKeys, urlKeyCount);

        // Process final batch
        if (keys.Count > 0)
        {
            batchNumber++;
            _logger.Information("[RedisCrawlTimeStatistics] Processing final batch {BatchNum} with {Count} remaining keys",
                batchNumber, keys.Count);

            logMessage?.Invoke($" processing ({scannedKeys:N0} content hashes and found {duplicateGroupCount:N0} duplicates)");

            List<KeyValuePair<ContentHashKey, DuplicateContentInfo>> finalBatchResults;
            try
            {
                // The final batch is handled as the full batches are, apart from its failure path.
                finalBatchResults = ProcessContentBatch(keys, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[RedisCrawlTimeStatistics] Error processing final batch");
                // Unlike a mid-scan failure, an error here ends enumeration, and the completion
                // logs and message are skipped.
                yield break;
            }

            foreach (var kvp in finalBatchResults)
            {
                duplicateGroupCount++;
                urlCount += kvp.Value.Count;
                yield return kvp;
            }

            _logger.Information("[RedisCrawlTimeStatistics] Final batch {BatchNum} complete ({Count} duplicates)",
                batchNumber, finalBatchResults.Count);
        }

        _logger.Information("[RedisCrawlTimeStatistics] Streaming complete: {Duplicates} duplicates across {Urls} URLs",
            duplicateGroupCount, urlCount);
        logMessage?.Invoke($"Complete - {duplicateGroupCount:N0} duplicates across {urlCount:N0} URLs");
    }

    /// <summary>
    /// Runs two pipelined rounds: a PFCOUNT for every key in the batch, then an SMEMBERS on the
    /// matching URL set for each key that parses. If cancellation is seen at a check, the results
    /// gathered so far are returned.
    /// </summary>
    private List<KeyValuePair<ContentHashKey, DuplicateContentInfo>> ProcessContentBatch(List<RedisKey> keys,
        CancellationToken cancellationToken)
    {
        var results = new List<KeyValuePair<ContentHashKey, DuplicateContentInfo>>();

        if (keys.Count == 0)
        {
            _logger.Information("[ProcessContentBatch] Empty batch, returning early");
            return results;
        }

        _logger.Information("[ProcessContentBatch] === STARTING BATCH === Keys: {Count}", keys.Count);

        // Only operate on HyperLogLog keys (filtered in StreamDuplicateContentCounts)
        var hllKeyCount = keys.Count;

        _logger.Information("[ProcessContentBatch] Creating {Count} HLL task array", hllKeyCount);
        // Arrays are sized to the batch, so each task's index lines up with its key in
        // validHllKeys.
        var urlCountTasks = new Task<long>[hllKeyCount];
        var validHllKeys = new RedisKey[hllKeyCount];

        for (var i = 0; i < hllKeyCount; i++)
        {
            validHllKeys[i] = keys[i];
            // PFCOUNT on a single key returns its approximate number of distinct URL hashes.
            urlCountTasks[i] = _db.HyperLogLogLengthAsync(keys[i]);
        }

        _logger.Information("[ProcessContentBatch] All {Count} HLL tasks dispatched to Redis, about to call Task.WaitAll", hllKeyCount);
        // Blocks the calling thread until every pipelined reply has arrived; a faulted task makes
        // WaitAll throw, and the caller catches that per batch.
        Task.WaitAll(urlCountTasks.Cast<Task>().ToArray());
        _logger.Information("[ProcessContentBatch] Task.WaitAll returned for HLL tasks, all {Count} complete", hllKeyCount);

        // Cancellation is checked between the two Redis rounds, so the SMEMBERS requests are not
        // sent.
        if (cancellationToken.IsCancellationRequested)
        {
            _logger.Information("[ProcessContentBatch] Cancellation detected after HLL tasks");
            return results;
        }

        // Collect duplicates with their URL count keys
        var duplicateIndices = new List<(int urlCount, ContentHashKey hashKey, string urlKey)>();

        _logger.Information("[ProcessContentBatch] Starting HLL result filtering loop for {Count} items", hllKeyCount);

        // Process each HLL key
        for (var i = 0; i < hllKeyCount; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Information("[ProcessContentBatch] Cancellation detected during HLL filtering at index {Index}", i);
                return results;
            }

            // The long estimate is narrowed to int.
            var urlCount = (int)urlCountTasks[i].Result;

            // Parse the HLL key structure to get type, hash and href lang
            if (TryParseContentKey(validHllKeys[i].ToString().AsSpan(), out var type, out var hash, out var hrefLang))
            {
                var hashKey = new ContentHashKey(hash, hrefLang, type);
                // The URL-set key is rebuilt from the parsed fields instead of being cut out of
                // the HLL key, so both keys follow BuildKey's layout.
                var urlKey = BuildKey(_contentHashUrlsPrefix, type, hash, hrefLang);
                // Keys that fail to parse, such as a name with nothing after the content prefix,
                // are left out here and produce no result.
                duplicateIndices.Add((urlCount, hashKey, urlKey));
            }
        }

        _logger.Information("[ProcessContentBatch] HLL filtering complete: {DuplicateCount} duplicates found from {TotalCount} keys",
            duplicateIndices.Count, hllKeyCount);

        // An empty list means no key in the batch parsed, so the second round is skipped.
        if (duplicateIndices.Count == 0)
        {
            _logger.Information("[ProcessContentBatch] No duplicates found, returning early");
            return results;
        }

        var duplicateCount = duplicateIndices.Count;
        var urlKeyTasks = new Task<RedisValue[]>[duplicateCount];
        var urlHashMap = new (int urlCount, ContentHashKey hashKey)[duplicateCount];

        _logger.Information("[ProcessContentBatch] Creating {Count} URL (SetMembers) task array", duplicateCount);
        for (var i = 0; i < duplicateCount; i++)
        {
            // Pipelined the same way as the HLL round; the parallel urlHashMap keeps each count
            // and key at the matching index.
            urlKeyTasks[i] = _db.SetMembersAsync(duplicateIndices[i].urlKey);
            urlHashMap[i] = (duplicateIndices[i].urlCount, duplicateIndices[i].hashKey);
        }

        _logger.Information("[ProcessContentBatch] All {Count} URL tasks dispatched to Redis, about to call Task.WaitAll", duplicateCount);
        Task.WaitAll(urlKeyTasks.Cast<Task>().ToArray());
        _logger.Information("[ProcessContentBatch] Task.WaitAll returned for URL tasks, all {Count} complete", duplicateCount);

        if (cancellationToken.IsCancellationRequested)
        {
            _logger.Warning("[ProcessContentBatch] Cancellation requested after URL tasks complete");
            return results;
        }

        _logger.Information("[ProcessContentBatch] Starting URL result processing loop for {Count} items", duplicateCount);

        for (var i = 0; i < urlKeyTasks.Length; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.Warning("[ProcessContentBatch] Cancellation requested at URL result item {Index}", i);
                return results;
            }

            try
            {
                // Store URL hashes from the URL set
                var urlHashValues = urlKeyTasks[i].Result;
                // Set members are cast back to long, which matches how TrackContentHashInternal
                // stored them.
                var urlHashes = new List<long>(urlHashValues.Length);
                foreach (var hashValue in urlHashValues)
                    urlHashes.Add((long)hashValue);

                var (hllCount, hashKey) = urlHashMap[i];

                // Cap the Count to the actual stored URL hashes (HllCount includes the limit cap)
                var effectiveCount = hllCount;
                // With no sample set, the HLL estimate is kept. Below the cap, the exact set size
                // replaces it, so 3 stored hashes give 3 even if the estimate says 4. At the cap
                // of 1,000, the larger of the estimate (for example 5,400) and the set size is
                // used.
                if (urlHashes.Count > 0)
                {
                    if (urlHashes.Count < _maxUrlListSize)
                        effectiveCount = urlHashes.Count;
                    else
                        effectiveCount = Math.Max(hllCount, urlHashes.Count);
                }

                // An empty sample set is reported as null UrlHashes, not as an empty list.
                results.Add(new KeyValuePair<ContentHashKey, DuplicateContentInfo>(
                    hashKey,
                    new DuplicateContentInfo { Count = effectiveCount, UrlHashes = urlHashes.Count > 0 ? urlHashes : null }));
            }
            catch (Exception ex)
            {
                // A failure on one item drops only that item's result; the loop goes on with the
                // next.
                _logger.Error(ex, "[ProcessContentBatch] Error processing URL task {Index}", i);
            }
        }

        _logger.Information("[ProcessContentBatch] === BATCH COMPLETE === Processed {UrlTaskCount} URL tasks, produced {ResultCount} results",
            duplicateCount, results.Count);

        return results;
    }

    /// <summary>
    /// Optimized parsing of HLL key format: {prefix}{contentType}:{hash}:{hrefLang}
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryParseContentKey(ReadOnlySpan<char> key, out ContentHashType type, out long hash,
        out string? hrefLang)
    {
        // These defaults are what the out values hold whenever parsing returns false.
        type = ContentHashType.BodyText;
        hash = 0;
        hrefLang = null;

        // RedisCrawlTimeStatistics: {prefix}:{contentType}:{hash}:{hrefLang}
        // Parts: 0=prefix, 1=contentType, 2=hash, 3=hrefLang

        // Key format: crawl:{id}:hash:content:{fields...}
        // So skip past 4 colons to get to content fields
        var fieldStart = 0;
        var colonCount = 0;
        // The fourth colon ends "crawl:{id}:hash:content:", so fieldStart lands on the
        // content-type name.
        for (var i = 0; i < key.Length; i++)
        {
            if (key[i] != ':')
                continue;

            colonCount++;
            if (colonCount == 4)
            {
                fieldStart = i + 1;
                break;
            }
        }

        if (colonCount < 4)
            return false;

        // Example: "crawl:42:hash:content:H1:-7:en" leaves "H1:-7:en".
        var remainder = key.Slice(fieldStart);

        // Part 1: Content type
        var contentTypeEnd = remainder.IndexOf(':');
        if (contentTypeEnd < 0)
            return false;

        // Enum.TryParse also accepts numeric text, so a field such as "2" would parse as the type
        // with that value.
        if (!Enum.TryParse(remainder.Slice(0, contentTypeEnd), out type))
            return false;
        remainder = remainder.Slice(contentTypeEnd + 1);

        // Part 2: Hash
        var hashEnd = remainder.IndexOf(':');
        if (hashEnd < 0)
            return false;

        // Signed parsing, so negative hashes written by BuildKey round-trip.
        if (!long.TryParse(remainder.Slice(0, hashEnd), out hash))
            return false;
        remainder = remainder.Slice(hashEnd + 1);

        // Part 3: Href lang (may be "none" which we convert to null)
        hrefLang = remainder.SequenceEqual("none".AsSpan()) ? null : remainder.ToString();

        // hrefLang takes everything after the hash separator, including any further colons.
        return true;
    }

    #endregion

    #region Metadata

    /// <summary>
    /// Replaces the in-memory CrawlStatistics only when the stored JSON deserializes to an object
    /// with Urls above zero; an absent key, an empty key or zero URLs leave the current object
    /// unchanged.
    /// </summary>
    public override async Task LoadStateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing key comes back as a null value, which IsNullOrEmpty skips without error.
            var json = await _db.StringGetAsync(_crawlStatisticsKey).ConfigureAwait(false);
            if (!json.IsNullOrEmpty)
            {
                var stats = JsonSerializer.Deserialize<CrawlStatistics>(json.ToString());
                // Mirrors FlushAsync, which only writes when Urls is non-zero.
                if (stats != null)
                    if (stats.Urls > 0)
                        CrawlStatistics = stats;
            }

            // Hash data needs no loading, because tracking writes it straight to Redis.
            _logger.Information("[RedisCrawlTimeStatistics2] State automatically available in Redis");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[RedisCrawlTimeStatistics2] Error loading CrawlStatistics from Redis");
            throw;
        }
    }

    /// <summary>
    /// Counts the distinct URLs tracked under any content hash: the content HyperLogLogs are
    /// merged into a temporary key, whose length is the estimate.
    /// </summary>
    public override int GetTrackedUrlCount()
    {
        // Uses the first endpoint only, like the streaming methods.
        var server = _redis.GetServer(_redis.GetEndPoints().First());
        // The union key sits under the content prefix, so the scan pattern matches it; it is
        // skipped by name in the loop.
        var unionKey = (RedisKey)$"{_contentHashPrefix}tracked-urls";
        var batch = new List<RedisKey>(_batchSize);
        // Deleting first keeps a union left over from an earlier call from adding old URLs to the
        // count.
        _db.KeyDelete(unionKey);

        foreach (var key in server.Keys(pattern: $"{_contentHashPrefix}*", pageSize: _batchSize))
        {
            // URL-set keys hold plain sets, not HyperLogLogs, so they are left out of the merge.
            if (key.ToString().Contains(":urls:") || key == unionKey)
                continue;

            batch.Add(key);
            if (batch.Count >= _batchSize)
            {
                // Listing the union key among the sources carries the earlier batches forward into
                // each merge.
                batch.Add(unionKey);
                _db.HyperLogLogMerge(unionKey, batch.ToArray());
                batch.Clear();
            }
        }

        // Runs even when no keys matched; merging just the union key then yields a count of 0.
        batch.Add(unionKey);
        _db.HyperLogLogMerge(unionKey, batch.ToArray());
        // The estimate counts each URL hash once, however many content hashes it appeared under.
        var count = _db.HyperLogLogLength(unionKey);
        // The temporary union is removed before returning, so it does not show up in later scans.
        _db.KeyDelete(unionKey);
        return (int)count;
    }

    /// <summary>
    /// Intentionally a no-op: data survives for job recovery and leaves only through its expiry.
    /// </summary>
    public override Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // Redis data persists across crawls for job recovery
        // Only expiration keys (14 days TTL) manage cleanup
        return Task.CompletedTask;
    }

    #endregion

    /// <summary>
    /// Writes only CrawlStatistics as JSON with a fresh expiry; content hashes are already in
    /// Redis. A call with no tracking operations counted since the last reset writes nothing.
    /// </summary>
    public override async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Resetting under the lock lets only one of several concurrent callers that find a
        // non-zero count go on to write.
        lock (_flushLock)
        {
            // Reset operation count
            if (_operationsSinceLastFlush == 0)
                return;

            // The counter is reset before the write, so a failed write is not retried until more
            // operations arrive.
            _operationsSinceLastFlush = 0;
        }

        try
        {
            // Save crawl statistics if set
            if (CrawlStatistics.Urls != 0)
            {
                // Serializes the current object, so the stored JSON is a snapshot taken at flush
                // time.
                var json = JsonSerializer.Serialize(CrawlStatistics);
                await _db.StringSetAsync(_crawlStatisticsKey, json).ConfigureAwait(false);
                await _db.KeyExpireAsync(_crawlStatisticsKey, TimeSpan.FromDays(DaysToExpireData))
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[RedisCrawlTimeStatistics2] Error flushing CrawlStatistics to Redis");
            throw;
        }
    }

    /// <summary>
    /// Automatically flush changes to Redis if threshold is met
    /// </summary>
    private void IncrementOperationCount()
    {
        // Interlocked keeps the count exact across worker threads. Every call that finds the count
        // at or above the threshold starts a flush until FlushAsync resets it.
        if (Interlocked.Increment(ref _operationsSinceLastFlush) >= _flushThreshold)
            // Fire and forget - don't block main operation
            _ = FlushWithErrorHandlingAsync();
    }

    /// <summary>
    /// Swallows and logs errors, because nothing observes the discarded task.
    /// </summary>
    private async Task FlushWithErrorHandlingAsync()
    {
        try
        {
            await FlushAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[RedisCrawlTimeStatistics2] Error during auto-flush");
        }
    }

    #region IDisposable Support

    /// <summary>
    /// Blocks on the final flush; errors are logged, not thrown, so disposal always completes.
    /// </summary>
    public override void Dispose()
    {
        try
        {
            // Final flush on dispose
            FlushAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[RedisCrawlTimeStatistics2] Error flushing during disposal");
        }
    }

    #endregion
}
