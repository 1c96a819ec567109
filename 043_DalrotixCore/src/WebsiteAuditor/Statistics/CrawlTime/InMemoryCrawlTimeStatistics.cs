using System.Collections.Concurrent;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;

/// <summary>
/// In-memory implementation of crawl-time statistics.
/// Accumulates data in memory and periodically persists to database for storage efficiency.
/// </summary>
public sealed class InMemoryCrawlTimeStatistics : CrawlTimeStatistics
{
    private readonly ILogger _logger;
    private const string AutoFlushFailedTemplate = "Error during auto-flush of crawl-time statistics for {WebsiteAuditCrawlId}";
    private readonly RepeatedEventLog _repeatedEvents = new();

    private readonly ICrawlTimeStatisticsPersistence _persistence;
    private readonly int _flushThreshold;

    private readonly ConcurrentDictionary<ResourceHashKey, int> _resourceHashCounts = new();
    private readonly ConcurrentDictionary<ContentHashKey, ConcurrentBag<long>> _contentHashUrls = new();
    private int _operationsSinceLastFlush;
    private readonly Lock _flushLock = new();
    private readonly ConcurrentBag<Task> _autoFlushes = [];
    private readonly Lock _countsLock = new();
    private bool _countsWritten;

    /// <summary>
    /// Maximum time to block <see cref="Dispose"/> waiting for auto-flushes to
    /// complete before proceeding with final persistence. Longer than any single
    /// auto-flush should (or realistically can) ever take; any task that doesn't
    /// finish within this window becomes an orphan that's tolerated rather than
    /// blocking audit close indefinitely.
    /// </summary>
    private static readonly TimeSpan AutoFlushWait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Creates a new instance of <see cref="InMemoryCrawlTimeStatistics"/>.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="persistence">Persistence layer for database operations.</param>
    /// <param name="configuration">Website Auditor configuration.</param>
    /// <param name="flushThreshold">Number of operations before auto-flush (default: 1000).</param>
    public InMemoryCrawlTimeStatistics(
        ILogger logger,
        ICrawlTimeStatisticsPersistence persistence,
        IWebsiteAuditorConfiguration? configuration = null,
        int flushThreshold = 1000) : base(logger, configuration)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(persistence);

        _logger = logger.ForContext<InMemoryCrawlTimeStatistics>();
        _persistence = persistence;
        // A threshold of 0 or less makes every tracking call start an auto-flush.
        _flushThreshold = flushThreshold;
    }

    /// <inheritdoc />
    public void TrackResourceHash(
        long responseBodyHash,
        decimal fileByteSize,
        long normalisedUrlHash,
        Dalrotix.Core.Http.ContentType contentType)
    {
        var key = new ResourceHashKey(responseBodyHash, fileByteSize, normalisedUrlHash, contentType);
        _resourceHashCounts.AddOrUpdate(key, 1, (_, count) => count + 1);
        IncrementOperationCount();
    }

    /// <inheritdoc />
    public override void TrackContentHash(
        long bodyTextHash,
        long urlHash,
        string? hrefLang = null)
    {
        TrackContentHashInternal(bodyTextHash, urlHash, hrefLang, ContentHashType.BodyText);
    }

    /// <inheritdoc />
    public override void TrackTitleHash(
        long titleHash,
        long urlHash,
        string? hrefLang = null)
    {
        TrackContentHashInternal(titleHash, urlHash, hrefLang, ContentHashType.Title);
    }

    /// <inheritdoc />
    public override void TrackMetaDescriptionHash(
        long metaDescriptionHash,
        long urlHash,
        string? hrefLang = null)
    {
        TrackContentHashInternal(metaDescriptionHash, urlHash, hrefLang, ContentHashType.MetaDescription);
    }

    /// <inheritdoc />
    public override void TrackH1Hash(
        long h1Hash,
        long urlHash,
        string? hrefLang = null)
    {
        TrackContentHashInternal(h1Hash, urlHash, hrefLang, ContentHashType.H1);
    }

    /// <inheritdoc />
    public override void TrackTitleAndMetaDescriptionHash(
        long titleHash,
        long metaDescriptionHash,
        long urlHash,
        string? hrefLang = null)
    {
        // Title and meta description are combined into one hash, so a page counts as a duplicate
        // here only when both match.
        var combinedHash = ContentHashCombiner.CombineTitleAndMetaDescription(titleHash, metaDescriptionHash);
        TrackContentHashInternal(combinedHash, urlHash, hrefLang, ContentHashType.TitleAndMetaDescription);
    }

    /// <summary>
    /// Internal method that tracks a content hash by URL.
    /// </summary>
    /// <param name="hash">The hash of the content.</param>
    /// <param name="urlHash">Hash of the URL containing this content.</param>
    /// <param name="hrefLang">Target language of the URL (null if no hreflang).</param>
    /// <param name="type">The type of content being tracked.</param>
    private void TrackContentHashInternal(
        long hash,
        long urlHash,
        string? hrefLang,
        ContentHashType type)
    {
        // Resources with equal hashes are grouped separately by language and by content type. A
        // null hrefLang forms its own group.
        var key = new ContentHashKey(hash, hrefLang, type);
        _contentHashUrls.AddOrUpdate(
            key,
            [urlHash],
            (_, bag) =>
            {
                // Duplicate calls for the same URL and key add the URL again, so Count counts
                // tracking calls, not distinct URLs.
                bag.Add(urlHash);
                return bag;
            });
        IncrementOperationCount();
    }

    /// <summary>
    /// Flushes all accumulated statistics to the database.
    /// Clears in-memory data after successful flush.
    /// </summary>
    public override async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Check if we actually have anything to flush
        using (_flushLock.EnterScope())
        {
            if (_operationsSinceLastFlush == 0)
            {
                return; // Nothing to flush
            }

            // The counter is reset before saving, so updates that arrive during the save count
            // toward the next flush. If the save throws, the counter is raised again so that a
            // later flush retries the save.
            _operationsSinceLastFlush = 0;
        }

        try
        {
            // Save accumulated data in batches
            await _persistence.SaveResourceHashCountsAsync(
                _resourceHashCounts,
                cancellationToken)
                .ConfigureAwait(false);

            // Save all accumulated content hash data
            await _persistence.SaveContentHashUrlsAsync(
                _contentHashUrls,
                cancellationToken)
                .ConfigureAwait(false);

            // Save crawl statistics
            await _persistence.SaveCrawlStatisticsAsync(
                CrawlStatistics,
                cancellationToken)
                .ConfigureAwait(false);

            _logger.Information("Successfully flushed statistics to persistence");
        }
        catch (Exception)
        {
            Interlocked.Increment(ref _operationsSinceLastFlush);
            throw;
        }
    }

    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<ResourceHashKey, int>> StreamDuplicateResourceCounts(
        CancellationToken cancellationToken = default)
    {
        // Stream from in-memory data (already captured on-page resources)
        foreach (var kvp in _resourceHashCounts)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // A count of 1 means only the original exists, so it is skipped. For example, a count
            // of 3 yields 2 duplicates.
            var duplicateCount = kvp.Value - 1; // Total count minus the original
            if (duplicateCount > 0) // Only return if there are actual duplicates
            {
                yield return new KeyValuePair<ResourceHashKey, int>(kvp.Key, duplicateCount);
            }
        }
    }

    /// <inheritdoc />
    public override IEnumerable<KeyValuePair<ContentHashKey, DuplicateContentInfo>> StreamDuplicateContentCounts(
        bool hasHreflang,
        Action<string>? logMessage = null,
        CancellationToken cancellationToken = default)
    {
        // Stream from in-memory data
        foreach (var kvp in _contentHashUrls)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // The bag is copied into a list so the reported URLs and the count come from one
            // consistent snapshot, even while other threads keep adding.
            var urlHashes = kvp.Value.ToList();
            var totalCount = urlHashes.Count;

            // A key seen once is not a duplicate. With URLs [a, b, a], Count is 3 and
            // DuplicateCount is 2.
            if (totalCount > 1)
            {
                yield return new KeyValuePair<ContentHashKey, DuplicateContentInfo>(
                    kvp.Key,
                    new DuplicateContentInfo
                    {
                        Count = totalCount,
                        UrlHashes = urlHashes
                    });
            }
        }
    }

    /// <inheritdoc />
    public override int GetTrackedUrlCount()
    {
        // The same URL can appear under many keys and more than once in one bag, so URLs are made
        // distinct before counting.
        var allUrls = new HashSet<long>();
        foreach (var bag in _contentHashUrls.Values)
        {
            foreach (var urlHash in bag)
            {
                allUrls.Add(urlHash);
            }
        }
        return allUrls.Count;
    }

    /// <summary>
    /// Loads all statistics from persistence into memory.
    /// Called to restore state after restart.
    /// </summary>
    public override async Task LoadStateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.Information("Loading saved statistics state");

            var resourceHashCounts = await _persistence.LoadResourceHashCountsAsync(cancellationToken)
                .ConfigureAwait(false);

            var contentHashUrls = await _persistence.LoadContentHashUrlsAsync(cancellationToken)
                .ConfigureAwait(false);

            var crawlStatistics = await _persistence.LoadCrawlStatisticsAsync(cancellationToken)
                .ConfigureAwait(false);

            // Restore accumulated data
            foreach (var kvp in resourceHashCounts)
            {
                // TryAdd keeps any count that is already in memory instead of adding the saved one
                // to it. State should be loaded before tracking starts.
                _resourceHashCounts.TryAdd(kvp.Key, kvp.Value);
            }

            foreach (var kvp in contentHashUrls)
            {
                // Saved URL lists become bags again so that later tracking can append to them
                // concurrently.
                _contentHashUrls.TryAdd(kvp.Key, new ConcurrentBag<long>(kvp.Value));
            }

            // A null result keeps the current CrawlStatistics.
            if (crawlStatistics is not null)
            {
                CrawlStatistics = crawlStatistics;
            }

            _logger.Information(
                "Loaded {ResourceHashes} resource hashes, {ContentHashes} content hashes",
                resourceHashCounts.Count,
                contentHashUrls.Count);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Clears all statistics from both memory and persistence.
    /// </summary>
    public override async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        _resourceHashCounts.Clear();
        _contentHashUrls.Clear();
        // This write is plain, not interlocked. An increment running at the same moment can
        // survive the reset or be lost.
        _operationsSinceLastFlush = 0;

        await _persistence.ClearAsync(cancellationToken).ConfigureAwait(false);

        _logger.Information("Cleared all statistics data");
    }

    /// <summary>
    /// Increments the operation counter and triggers auto-flush if threshold is reached.
    /// </summary>
    private void IncrementOperationCount()
    {
        // Every call at or above the threshold starts another flush until FlushAsync resets the
        // counter. With the default of 1000, a burst of calls can queue several auto-flushes. The
        // extra ones return early if the counter is already back to 0.
        if (Interlocked.Increment(ref _operationsSinceLastFlush) >= _flushThreshold)
        {
            // This runs on the thread pool so that tracking calls never wait on persistence. A
            // failure is only logged, and the task is kept so Dispose can wait for it.
            var autoFlush = Task.Run(async () =>
            {
                try
                {
                    await FlushAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    bool log;
                    using (_countsLock.EnterScope())
                    {
                        // This is decided under _countsLock so that a failure racing with Dispose
                        // is either counted before the suppressed counts are logged, or logged
                        // directly once _countsWritten is set.
                        log = _countsWritten
                              || _repeatedEvents.ShouldLog(_logger, AutoFlushFailedTemplate, ex);
                    }

                    if (log)
                    {
                        _logger.Error(
                            ex,
                            AutoFlushFailedTemplate,
                            _persistence.WebsiteAuditCrawlId);
                    }
                }
            });

            _autoFlushes.Add(autoFlush);
        }
    }

    public override void Dispose()
    {
        // Flush remaining data, but don't let a stuck auto-flush or DB write
        // block the audit close forever. Bounded wait + catch-all error logging.
        var flushTask = FlushAsync();
        var timeoutTask = Task.WhenAny(
            Task.WhenAll(_autoFlushes),
            Task.Delay(AutoFlushWait));

        try
        {
            // Both the final flush and the bounded wait for auto-flushes must finish. The wait
            // ends after AutoFlushWait even if an auto-flush never completes, so a stuck write
            // delays close by at most 30 seconds plus the final flush. Only the final flush can
            // fault this call, because the timeout task completes normally either way.
            Task.WhenAll([flushTask, timeoutTask]).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.Error(
                ex,
                "Error flushing crawl-time statistics during disposal for {WebsiteAuditCrawlId}",
                _persistence.WebsiteAuditCrawlId);
        }

        using (_countsLock.EnterScope())
        {
            // After this point, every auto-flush failure is logged in full. Suppression counts are
            // reported once here, and an event suppressed later would never be counted.
            _countsWritten = true;
            _repeatedEvents.LogSuppressedCounts();
        }

        _persistence?.Dispose();
    }
}
