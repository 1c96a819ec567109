/*
 * Schedules crawl pages in two stages. Discovered pages are deduplicated by URI hash and buffered
 * in memory, then a long-running background flusher writes them in chunks either to the queue
 * cache or, when there is none, through database session commands. Pages come back out in batches:
 * the first page goes to the caller and the rest wait in the in-memory crawl queue. Every add
 * registers itself with a counter, so StopInsertFlusher can fence off new adds, wait out the ones
 * in flight, drain the buffer and then stop the flusher. Remaining-page counts combine an estimate
 * of stored pages, the in-memory queue and the unwritten buffer, and internal HTML pages are
 * capped by MaxPagesToCrawl through a flag that stays set once raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Crawler.Queries;
using Dalrotix.Core.Crawler.Command;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.Processing;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Crawler.PageScheduler;

/// <summary>
/// Abstract base whose subclasses supply BuildFromDataSource. The constructor starts the background
/// flusher at once, and only StopInsertFlusher (called from Clear) cancels that thread and disposes
/// its signal.
/// </summary>
public abstract class PageSchedulerSqliteCache : IProcessScheduler, IPageScheduler, IRetryOwnershipAware, IPageSchedulerShutdownState
{
    /// <summary>
    /// Each DrainPendingInserts call writes at most this many pages, so 4500 buffered pages are
    /// written as chunks of 2000, 2000 and 500.
    /// </summary>
    private const int InsertChunkSize = 2000;

    /// <summary>
    /// Besides being the message template, this string is the key under which _repeatedEvents
    /// rate-limits backpressure failures; the next two templates are used the same way.
    /// </summary>
    internal const string BackpressureWriteFailedTemplate = "Error whilst writing scheduled pages under backpressure ({Failures} consecutive)";
    internal const string GetPageFailedTemplate = "Error whilst getting next PageToCrawl {WebsiteAuditCrawlId}";
    internal const string QueueCacheWriteFailedTemplate = "Error whilst writing scheduled pages to the queue cache {WebsiteAuditCrawlId}";
    internal const string ShutdownDrainFailedTemplate = "Error whilst draining scheduled pages on shutdown {WebsiteAuditCrawlId}";
    internal const string DisposeFailedTemplate = "Failed to dispose the {Resource}";
    internal const string StopFlusherFailedTemplate = "Error whilst stopping the background insert flusher {WebsiteAuditCrawlId}";

    /// <summary>
    /// The flusher's wait timeout, so the buffer is drained at least this often even when no add
    /// signals it.
    /// </summary>
    private static readonly TimeSpan InsertFlushInterval = TimeSpan.FromMilliseconds(250);

    // The flusher wakes on a 1000-page threshold or every 250 ms. Once the pending
    // buffer reaches the hard cap, the adding thread drains it itself (back-pressure).
    private const int InsertFlushThreshold = 1_000;
    /// <summary>
    /// Reaching this count makes the adding thread write one chunk itself before it returns.
    /// </summary>
    private const int MaxPendingInserts = 100_000;
    /// <summary>
    /// The backpressure sleep is failures × 50 ms, capped at 1000 ms: 3 consecutive failures sleep
    /// 150 ms, and 20 or more sleep 1000 ms.
    /// </summary>
    private const int BackpressureDelayPerFailureMs = 50;
    private const int MaxBackpressureDelayMs = 1000;

    /// <summary>
    /// Passed to both fetch paths to choose the order in which scheduled pages come back.
    /// </summary>
    private readonly bool _firstInFirstOut;
    /// <summary>
    /// Zero when the crawl or its settings are null; it is only passed to FetchPagesToCrawlQuery on
    /// the database path.
    /// </summary>
    private readonly int _urlsPerSecond;
    /// <summary>
    /// Zero when no crawl was supplied; used only in log messages.
    /// </summary>
    private readonly long _websiteAuditCrawlId;
    private readonly ILogger _logger;
    /// <summary>
    /// Chooses Error rather than Warning level for every failure log; it is read once at
    /// construction.
    /// </summary>
    private readonly bool _isCloud;
    private readonly IScheduledUriHashCache _scheduledUriHashCache;
    private readonly IExcludedUriHashCache _excludedUriHashCache;
    /// <summary>
    /// When null, every write, fetch and delete goes through DatabaseSession commands, and the
    /// snapshot and acknowledgement methods do nothing.
    /// </summary>
    private readonly PageSchedulerQueueSqliteCache _queueCache;
    /// <summary>
    /// When null, no host is ever treated as blocked.
    /// </summary>
    private readonly IBlockedExternalHostErrorRepository? _blockedExternalHostErrorRepository;

    /// <summary>
    /// Serializes whole StopInsertFlusher calls, so a second caller waits until the first has
    /// finished disposing.
    /// </summary>
    private readonly Lock _stopInsertFlusherLock = new();
    /// <summary>
    /// Shared by Finished, Cancel and the stop fence, so a state change and the stop flag are never
    /// set halfway through one another.
    /// </summary>
    private readonly Lock _cleanUpLock = new();
    /// <summary>
    /// Guards a batch fetch, so only one thread at a time refills PagesToCrawl from storage.
    /// </summary>
    private readonly Lock _fetchPagesToCrawlLocker = new();
    /// <summary>
    /// Serializes DrainPendingInserts, so chunks are written one at a time and a failed chunk is
    /// re-queued before the next drain begins.
    /// </summary>
    private readonly Lock _insertLock = new();

    // Rate-limits the recurring scheduler error messages.
    private readonly RepeatedEventLog _repeatedEvents = new();

    /// <summary>
    /// Starts at zero; SignalInsertFlush releases it to wake the flusher before its 250 ms timeout.
    /// </summary>
    private readonly SemaphoreSlim _insertSignal = new(0);
    /// <summary>
    /// Cancelled to end the flusher loop, then disposed at the end of StopInsertFlusher.
    /// </summary>
    private readonly CancellationTokenSource _insertCancellation = new();

    // Counters are updated with Interlocked and read without taking the locks.
    private volatile int _urlsCrawled;
    /// <summary>
    /// Estimate of pages stored but not yet fetched. It rises after each successful write and falls
    /// or is reset on each fetch, and it can go negative when unmeasured fetches subtract more than
    /// was counted.
    /// </summary>
    private int _databaseRemaining;

    /// <summary>
    /// Pages already removed from storage and waiting to be handed out; SaveScheduledUrls writes
    /// any leftovers back.
    /// </summary>
    public ConcurrentQueue<PageToCrawl> PagesToCrawl { get; private set; }
    /// <summary>
    /// Buffer between AddToDataSource and the flusher.
    /// </summary>
    private readonly ConcurrentQueue<PageToCrawl> _pagesToInsert;
    /// <summary>
    /// Incremented on enqueue but decremented only after a successful write, so it also counts
    /// pages in a chunk whose write is in progress or has failed and been re-queued.
    /// </summary>
    private int _pendingInsertCount;
    /// <summary>
    /// A count of one lets only a single GetPageToCrawl call run at a time.
    /// </summary>
    private readonly SemaphoreSlim _fetchingPageToCrawlSemaphore;
    /// <summary>
    /// Awaited for up to 30 seconds by StopInsertFlusher.
    /// </summary>
    private readonly Task _insertFlushTask;

    /// <summary>
    /// Set only in StopInsertFlusher and never cleared. After that, TryEnterAdd refuses new adds
    /// and AcknowledgeNoResult does nothing.
    /// </summary>
    private volatile bool _insertFlushStopped;

    /// <summary>
    /// Registrations in flight through <see cref="TryEnterAdd"/>: each incremented its
    /// counter before appending and must finish before the final flush drains.
    /// </summary>
    private int _addsInProgress;

    /// <summary>
    /// Reset to zero after a successful backpressure drain and used to lengthen the sleep after
    /// each failure.
    /// </summary>
    private int _consecutiveInsertFailures;

    // Once set, never resets: the crawl only stops taking new pages at the ceiling,
    // and this keeps the cheap volatile fast path out of the lock.
    private volatile bool _maxHtmlPagesQueueLimitBeenReached;
    /// <summary>
    /// Makes the check of TotalHtmlPagesScheduled against MaxPagesToCrawl and the increment that
    /// follows it one atomic step, shared with HasMaxQueueLimitBeenReached.
    /// </summary>
    private readonly Lock _maximumPagesToCrawlLimitQueueReachedLock = new();

    private readonly PageSchedulerProgress _pageSchedulerProgress;
    private readonly PageSchedulerStageProgress _pageSchedulerStageProgress;

    protected IScheduledUriHashCache ScheduledUriHashCache => _scheduledUriHashCache;

    protected PageSchedulerProgress PageSchedulerProgress => _pageSchedulerProgress;
    protected PageSchedulerStageProgress PageSchedulerStageProgress => _pageSchedulerStageProgress;

    public IProcessDatabaseSession DatabaseSession { get; init; }
    public int MaxPagesToCrawl { get; init; }

    /// <summary>
    /// Reads the progress object, not _urlsCrawled.
    /// </summary>
    public int TotalUrlsCrawled => _pageSchedulerProgress.TotalCrawled;

    public int UrlsRemaining
    {
        // Sums stored, queued and buffered pages, for example 500 + 40 + 1200 = 1740. The clamp
        // hides a negative stored estimate, and the setter replaces only the stored part.
        get => Math.Max(0, Volatile.Read(ref _databaseRemaining) + PagesToCrawl.Count + Volatile.Read(ref _pendingInsertCount));
        set => Interlocked.Exchange(ref _databaseRemaining, value);
    }

    public int TotalUrls
    {
        // Derived from the other two counts, so the setter discards whatever value it is given.
        get => UrlsRemaining + TotalUrlsCrawled;
        set { }
    }

    public int TotalHtmlPagesCrawled => _pageSchedulerProgress.TotalHtmlPagesCrawled;
    public int TotalHtmlPagesScheduled => _pageSchedulerProgress.TotalHtmlPagesScheduled;

    // Discovered-but-uncommitted pages.
    public int PendingScheduledPages => Volatile.Read(ref _pendingInsertCount);

    /// <summary>
    /// Set by ResetSchedulerCrawlStage, Finished and Cancel. Their early-exit checks read these
    /// flags before taking _cleanUpLock.
    /// </summary>
    public bool IsRunning { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsFinished { get; set; }

    public PageSchedulerCacheType SchedulerCacheType { get; } = PageSchedulerCacheType.Sqlite;

    public Action<int, int> LoadingScheduledUrls { get; set; }
    public Action<int> ScheduledUrlsLoaded { get; set; }
    public Action LoadedScheduledUrls { get; set; }

    protected PageSchedulerSqliteCache(bool firstInFirstOut, IProcessDatabaseSession databaseSession, WebsiteAuditCrawl websiteAuditCrawl, ILogger logger, IScheduledUriHashCache scheduledUriHashCache, IExcludedUriHashCache excludedUriHashCache, PageSchedulerQueueSqliteCache? queueCache = null, IBlockedExternalHostErrorRepository? blockedExternalHostErrorRepository = null)
    {
        _firstInFirstOut = firstInFirstOut;
        // Zero when the crawl or its settings are missing.
        _urlsPerSecond = websiteAuditCrawl?.Settings?.MaximumNumberUrlsPerSecond ?? 0;
        _websiteAuditCrawlId = websiteAuditCrawl?.Id ?? 0;
        // Tags log events with the concrete subclass type.
        _logger = logger.ForContext(GetType()) ?? logger;
        _isCloud = IsCloudHost();
        DatabaseSession = databaseSession;
        _scheduledUriHashCache = scheduledUriHashCache;
        _excludedUriHashCache = excludedUriHashCache;
        _queueCache = queueCache;
        _blockedExternalHostErrorRepository = blockedExternalHostErrorRepository;
        PagesToCrawl = new ConcurrentQueue<PageToCrawl>();
        _pagesToInsert = new ConcurrentQueue<PageToCrawl>();
        _fetchingPageToCrawlSemaphore = new SemaphoreSlim(1);
        _pageSchedulerProgress = new PageSchedulerProgress();
        _pageSchedulerStageProgress = new PageSchedulerStageProgress();

        // Starts the flusher as a long-running task while the base constructor is still running,
        // so it is already waiting before any subclass constructor body executes.
        _insertFlushTask = Task.Factory.StartNew(InsertFlushLoop,
            CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Implemented by subclasses to load the scheduled data; the default depth is -1.
    /// </summary>
    public abstract void BuildFromDataSource(int currentCrawlDepth = -1);

    /// <summary>
    /// Owns the discovered and queued pages under the retained-pages policy. See
    /// <see cref="IPageScheduler.RetainDispatchEvidenceUntilCommitted"/>.
    /// </summary>
    public bool RetainDispatchEvidenceUntilCommitted
    {
        // Reports false, and the setter does nothing, when there is no queue cache.
        get => _queueCache?.RetainSnapshotUntilCommitted ?? false;
        set
        {
            if (_queueCache != null)
            {
                _queueCache.RetainSnapshotUntilCommitted = value;
            }
        }
    }

    // Carried hashes must reach the dedupe cache.
    public void SeedOwnedHashes(IReadOnlyList<long> uriHashes)
    {
        // A null list is ignored, and zero hashes are skipped below just as AddToDataSource
        // ignores them. Seeding changes no counters and does not go through TryEnterAdd.
        if (uriHashes == null)
        {
            return;
        }

        foreach (var uriHash in uriHashes)
        {
            if (uriHash != 0)
            {
                _scheduledUriHashCache.Add(uriHash);
            }
        }
    }

    /// <summary>
    /// Does nothing when there is no queue cache.
    /// </summary>
    public void RemoveDispatchEvidence(IReadOnlyList<long> uriHashes)
    {
        _queueCache?.DeleteOwnedElsewhere(uriHashes);
    }

    public void AcknowledgeCommitted(IReadOnlyList<long> urlHashes)
    {
        // Only call once the batch is durably committed; removing evidence earlier would lose
        // the claimed URLs if the upload then failed.
        _queueCache?.DeleteQueueSnapshot(urlHashes);
    }

    /// <summary>
    /// Unlike AcknowledgeCommitted, this returns without deleting anything once the scheduler has
    /// stopped accepting pages, so those snapshots stay in place.
    /// </summary>
    public void AcknowledgeNoResult(IReadOnlyList<long> urlHashes)
    {
        if (_insertFlushStopped)
        {
            return;
        }

        _queueCache?.DeleteQueueSnapshot(urlHashes);
    }

    public bool HasStoppedAcceptingPages => _insertFlushStopped;

    /// <summary>
    /// Registers an in-flight add by incrementing its counter; refuses once the
    /// final flush has started. <see cref="StopInsertFlusher"/> waits the adds out.
    /// </summary>
    private bool TryEnterAdd()
    {
        // The increment comes before the flag read. Either this thread sees the stop flag and
        // backs out, or the stopping thread sees the count above zero and waits for ExitAdd.
        Interlocked.Increment(ref _addsInProgress);
        if (!_insertFlushStopped)
        {
            return true;
        }

        Interlocked.Decrement(ref _addsInProgress);
        return false;
    }

    private void ExitAdd()
    {
        Interlocked.Decrement(ref _addsInProgress);
    }

    /// <summary>
    /// Clears the finished and cancelled flags so the scheduler can run again for the new stage;
    /// _insertFlushStopped is not reset, so adds stay refused after a stop.
    /// </summary>
    public void ResetSchedulerCrawlStage(SchedulerCrawlStage schedulerCrawlStage)
    {
        _logger.Information("Updating scheduler crawl stage to {SchedulerCrawlStage}", schedulerCrawlStage);
        _pageSchedulerStageProgress.SetSchedulerCrawlStage(schedulerCrawlStage);

        IsRunning = true;
        IsCancelled = false;
        IsFinished = false;
    }

    public void InitPageSchedulerProgress(CrawlCounts crawlCounts)
    {
        // Scheduled is seeded from the remaining count.
        _pageSchedulerProgress.SetCrawled(crawlCounts.Crawled);
        _pageSchedulerProgress.SetScheduled(crawlCounts.Remaining);
        _pageSchedulerProgress.SetHtmlPagesCrawled(crawlCounts.HtmlPagesCrawled);

        // The HTML total counted against MaxPagesToCrawl includes pages already crawled: 30 still
        // scheduled plus 70 crawled counts as 100.
        var totalHtmlPagesScheduled = crawlCounts.HtmlPagesScheduled + crawlCounts.HtmlPagesCrawled;
        _pageSchedulerProgress.SetHtmlPagesScheduled(totalHtmlPagesScheduled);
    }

    public bool HasQueuedPages()
    {
        // Both cancellation and not running report no work, even when pages are still stored.
        if (IsCancelled)
        {
            return false;
        }

        if (!IsRunning)
        {
            return false;
        }

        // The later two checks still return true when a negative stored estimate clamps
        // UrlsRemaining to zero: -50 + 20 + 0 gives 0 while 20 pages are queued.
        if (UrlsRemaining > 0
            || !PagesToCrawl.IsEmpty
            || Volatile.Read(ref _pendingInsertCount) > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Counts one crawl in stage progress, overall progress and _urlsCrawled; the CrawledPage
    /// overload below also counts internal HTML pages.
    /// </summary>
    public void IncrementCrawled(bool isInternal)
    {
        _pageSchedulerStageProgress.IncrementCrawled();
        _pageSchedulerProgress.IncrementCrawled();
        Interlocked.Increment(ref _urlsCrawled);
    }

    public void IncrementCrawled(CrawledPage page)
    {
        _pageSchedulerStageProgress.IncrementCrawled();
        IncrementHtmlPageCrawled(page);
        _pageSchedulerProgress.IncrementCrawled();
        Interlocked.Increment(ref _urlsCrawled);
    }

    public bool HasMaxQueueLimitBeenReached()
    {
        // A lock-free fast path: once the flag is set it never clears, so later calls skip the
        // lock.
        if (_maxHtmlPagesQueueLimitBeenReached)
        {
            return true;
        }

        using (_maximumPagesToCrawlLimitQueueReachedLock.EnterScope())
        {
            if (_maxHtmlPagesQueueLimitBeenReached)
            {
                return true;
            }

            // Compares the HTML scheduled count, although the log line reports TotalUrls.
            if (TotalHtmlPagesScheduled >= MaxPagesToCrawl)
            {
                _maxHtmlPagesQueueLimitBeenReached = true;
                _logger.Information("Maximum queue limit reached. Total URLs: {TotalUrls}, Max: {MaxPagesToCrawl}", TotalUrls, MaxPagesToCrawl);
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Writes buffered and queued pages back to storage before marking the scheduler finished. If
    /// SaveScheduledUrls throws, IsRunning is already false but IsFinished stays false.
    /// </summary>
    public void Finished()
    {
        if (IsCancelled || IsFinished)
        {
            return;
        }

        using (_cleanUpLock.EnterScope())
        {
            if (IsCancelled || IsFinished)
            {
                return;
            }

            IsRunning = false;

            _logger.Information("Flushing pending pages before marking as finished");
            SaveScheduledUrls();

            _logger.Information("Marking scheduler as finished");
            IsFinished = true;
        }
    }

    /// <summary>
    /// Unlike Finished, this does not call SaveScheduledUrls, so pages in PagesToCrawl are not
    /// written back here; the flusher keeps draining the insert buffer.
    /// </summary>
    public void Cancel()
    {
        if (IsCancelled || IsFinished)
        {
            return;
        }

        using (_cleanUpLock.EnterScope())
        {
            if (IsCancelled || IsFinished)
            {
                return;
            }

            IsRunning = false;

            _logger.Information("Marking scheduler as cancelled");
            IsCancelled = true;
        }
    }

    public void ClearExcludedUris()
    {
        _excludedUriHashCache.Clear();
    }

    public void AddCrawledTimeToFirstByte(bool isInternal, double timeToFirstByte)
    {
    }

    public bool IsExcluded(long uriHash)
    {
        return _excludedUriHashCache.Contains(uriHash);
    }

    public void Exclude(long uriHash)
    {
        _excludedUriHashCache.Add(uriHash);
    }

    public bool RemoveFromExcluded(long uriHash)
    {
        return _excludedUriHashCache.Remove(uriHash);
    }

    /// <summary>
    /// The scheduled cache is checked first, and the excluded cache only when the hash is not
    /// scheduled.
    /// </summary>
    public bool IsExcludedOrScheduled(long uriHash)
    {
        return _scheduledUriHashCache.Contains(uriHash) || _excludedUriHashCache.Contains(uriHash);
    }

    public bool IsExcludedOrScheduled(PageToCrawl page)
    {
        return IsExcludedOrScheduled(page.UriHash);
    }

    public bool IsScheduled(long uriHash)
        => _scheduledUriHashCache.Contains(uriHash);

    public bool AddAsScheduledAndCrawled(PageToCrawl page)
        => AddAsScheduledAndCrawled(page, out _);

    public bool AddAsScheduledAndCrawled(PageToCrawl page, out bool alreadyRecorded)
    {
        // A refusal by the HTML cap returns false even though the hash stays in the scheduled
        // cache and the scheduled counters have already been raised.
        if (AddAsScheduledAndCrawled(page.UriHash, out alreadyRecorded))
        {
            if (!TryIncrementHtmlPageScheduled(page))
            {
                return false;
            }

            IncrementHtmlPageCrawled(page);

            return true;
        }

        return false;
    }

    public bool AddAsScheduledAndCrawled(long uriHash, bool isInternal)
        => AddAsScheduledAndCrawled(uriHash, out _);

    // alreadyRecorded marks a lost `Add` race: the hash was already in the scheduled cache.
    private bool AddAsScheduledAndCrawled(long uriHash, out bool alreadyRecorded)
    {
        // A false return with this still false means adds were refused because the scheduler
        // stopped accepting pages.
        alreadyRecorded = false;

        if (!TryEnterAdd())
        {
            return false;
        }

        try
        {
            // The cache's Add result decides the race: only the thread whose Add succeeds raises
            // the counters.
            if (!_scheduledUriHashCache.Add(uriHash))
            {
                alreadyRecorded = true;
                return false;
            }

            _pageSchedulerProgress.IncrementScheduled();
            _pageSchedulerStageProgress.IncrementScheduled();
            return true;
        }
        finally
        {
            ExitAdd();
        }
    }

    /// <summary>
    /// Each page records its hash and scheduled counters first, then passes the HTML cap check
    /// before it counts as crawled.
    /// </summary>
    public void AddAsScheduledAndCrawled(IEnumerable<PageToCrawl> pages)
    {
        var count = 0;
        foreach (var page in pages)
        {
            if (AddAsScheduledAndCrawled(page.UriHash, page.IsInternal))
            {
                if (!TryIncrementHtmlPageScheduled(page))
                {
                    continue;
                }

                IncrementHtmlPageCrawled(page);
                count++;
            }
        }
    }

    /// <summary>
    /// Both AddAsScheduled overloads go through AddToDataSource, so the same dedupe, blocking and
    /// cap rules apply.
    /// </summary>
    public void AddAsScheduled(PageToCrawl page)
    {
        SchedulePageToCrawl(page);
    }

    public void AddAsScheduled(IEnumerable<PageToCrawl> pages)
    {
        var count = 0;
        foreach (var page in pages)
        {
            SchedulePageToCrawl(page);
            count++;
        }
    }

    private void SchedulePageToCrawl(PageToCrawl page)
    {
        AddToDataSource(page);
    }

    /// <summary>
    /// Order matters: the hash is recorded first so a URL is considered at most once, then host
    /// blocking and the HTML cap may still drop the page, and only then is it counted and buffered.
    /// </summary>
    private void AddToDataSource(PageToCrawl pageToCrawl)
    {
        // Null pages and hash 0 are ignored without being recorded.
        if (pageToCrawl == null || pageToCrawl.UriHash == 0)
        {
            return;
        }

        if (!TryEnterAdd())
        {
            return;
        }

        try
        {
            // A duplicate hash returns here without touching any counter.
            if (!_scheduledUriHashCache.Add(pageToCrawl.UriHash))
            {
                return;
            }

            // Drop external URLs whose host recorded a prior network error this crawl.
            // The hash is still recorded as scheduled above.
            if (!pageToCrawl.IsInternal)
            {
                if (_blockedExternalHostErrorRepository?.IsBlocked(pageToCrawl.UriHostHash) == true)
                {
                    return;
                }
            }

            // A refused page keeps its hash recorded but is neither counted nor buffered.
            if (!TryIncrementHtmlPageScheduled(pageToCrawl))
            {
                return;
            }

            _pageSchedulerProgress.IncrementScheduled();
            _pageSchedulerStageProgress.IncrementScheduled();

            _pagesToInsert.Enqueue(pageToCrawl);
            var pending = Interlocked.Increment(ref _pendingInsertCount);

            // Every add from the 1000th pending page onward signals, but SignalInsertFlush
            // releases only when the signal's count is zero, so at most one wake-up is normally
            // outstanding.
            if (pending >= InsertFlushThreshold)
            {
                SignalInsertFlush();
            }

            // At 100,000 pending pages this thread writes one chunk of up to 2000 pages itself
            // before returning.
            if (pending >= MaxPendingInserts)
            {
                ApplyInsertBackpressure();
            }
        }
        finally
        {
            ExitAdd();
        }
    }

    /// <summary>
    /// Writes a single chunk. A failure is logged with rate-limiting and followed by a sleep rather
    /// than rethrown, so the add that triggered it still counts as scheduled.
    /// </summary>
    private void ApplyInsertBackpressure()
    {
        try
        {
            DrainPendingInserts();
            Interlocked.Exchange(ref _consecutiveInsertFailures, 0);
        }
        catch (Exception ex)
        {
            var failures = Interlocked.Increment(ref _consecutiveInsertFailures);

            if (_repeatedEvents.ShouldLog(_logger, BackpressureWriteFailedTemplate, ex))
            {
                if (_isCloud)
                {
                    _logger.Error(ex, BackpressureWriteFailedTemplate, failures);
                }
                else
                {
                    _logger.Warning(ex, BackpressureWriteFailedTemplate, failures);
                }
            }

            // The long multiplication keeps a very large failure count from overflowing before the
            // cap applies: 4 failures sleep 200 ms, and 25 sleep 1000 ms.
            Thread.Sleep((int)Math.Min(MaxBackpressureDelayMs, failures * (long)BackpressureDelayPerFailureMs));
        }
    }

    /// <summary>
    /// Returns null when cancelled, when storage has nothing to hand out, or after an error, which
    /// is logged with rate-limiting.
    /// </summary>
    public virtual PageToCrawl GetPageToCrawl(int startCrawlDepth = 0)
    {
        if (IsCancelled)
        {
            return null;
        }

        try
        {
            _fetchingPageToCrawlSemaphore.Wait(CancellationToken.None);

            // Pages already fetched in an earlier batch are served first, without touching
            // storage.
            if (PagesToCrawl.TryDequeue(out var page))
            {
                return page;
            }

            return SaveScheduledAndFetch(startCrawlDepth);
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, GetPageFailedTemplate, ex))
            {
                if (_isCloud)
                {
                    _logger.Error(ex, GetPageFailedTemplate, _websiteAuditCrawlId);
                }
                else
                {
                    _logger.Warning(ex, GetPageFailedTemplate, _websiteAuditCrawlId);
                }
            }
        }
        finally
        {
            _fetchingPageToCrawlSemaphore.Release();
        }

        return null;
    }

    // Fetches the next batch of scheduled pages from storage, returning the first and
    // queueing the rest in memory.
    private PageToCrawl SaveScheduledAndFetch(int maximumDepth = 0)
    {
        // Both the fetch and the write-back run under _fetchPagesToCrawlLocker.
        PageToCrawl pageToCrawl = null;

        using (_fetchPagesToCrawlLocker.EnterScope())
        {
            if (!PagesToCrawl.IsEmpty)
            {
                // while we were waiting, someone added to the list.
                return null;
            }

            // Refreshes _databaseRemaining as a side effect.
            var nextBatchOfPages = FetchNextBatchOfSchedulerPages(maximumDepth);

            if (nextBatchOfPages.Pages.Count == 0 && Volatile.Read(ref _pendingInsertCount) > 0)
            {
                // Pending pages may not have been written yet; flush them and query again
                // before treating that as an empty crawl queue.
                FlushAllPendingInserts();
                nextBatchOfPages = FetchNextBatchOfSchedulerPages(maximumDepth);
            }

            // Keeps the unfiltered list, so pages dropped by the host filter below are still
            // deleted from the queue cache and included in its snapshot, or passed to the database
            // commands.
            IList<PageToCrawl> fetchedPages = nextBatchOfPages.Pages;

            // Skip pages on hosts the BlockedExternalHostError table flagged this crawl.
            // Internal pages that are not on a subdomain are always kept.
            if (_blockedExternalHostErrorRepository != null && nextBatchOfPages.Pages.Count > 0)
            {
                // Internal pages not on a subdomain are kept; every other page is kept only if its
                // host is not blocked.
                nextBatchOfPages.Pages = nextBatchOfPages.Pages
                    .Where(p => (p.IsInternal && !p.IsSubDomain) || !_blockedExternalHostErrorRepository.IsBlocked(p.UriHostHash))
                    .ToList();
            }

            if (nextBatchOfPages.Pages.Count > 0)
            {
                // The first page goes to the caller and the rest join PagesToCrawl in fetch order.
                pageToCrawl = nextBatchOfPages.Pages[0];

                for (int i = 1; i < nextBatchOfPages.Pages.Count; i++)
                {
                    var nextPage = nextBatchOfPages.Pages[i];
                    PagesToCrawl.Enqueue(nextPage);
                }

                if (_queueCache != null)
                {
                    // Remove the fetched pages from the queue cache and keep a snapshot of
                    // them until their results are acknowledged (see AcknowledgeCommitted).
                    _queueCache.DeletePages((IReadOnlyList<PageToCrawl>)fetchedPages);
                    _queueCache.SaveQueueSnapshot((IReadOnlyList<PageToCrawl>)fetchedPages);
                }
                else
                {
                    // Queue up the rest of pages to be deleted from the database, in the same transaction
                    DatabaseSession.ExecuteCommand(new DeletePagesToCrawlCommand(fetchedPages));
                    // Runs after the fetched pages are deleted, and like that delete it takes the
                    // full fetched list.
                    DatabaseSession.ExecuteCommand(new DeletePageToCrawlQueueCommand());
                    DatabaseSession.ExecuteCommand(new InsertPageToCrawlQueueCommand(fetchedPages, _repeatedEvents));
                }
            }
        }

        return pageToCrawl;
    }

    /// <summary>
    /// Worked example: Remaining 1200 with 200 pages returned leaves _databaseRemaining at 1000,
    /// and Remaining 150 with 200 returned clamps it to 0. When the count is not measured, 200 is
    /// subtracted from the tracked estimate instead. The database path always counts as measured.
    /// </summary>
    private PagesToCrawl FetchNextBatchOfSchedulerPages(int startCrawlDepth)
    {
        PagesToCrawl result;
        var remainingIsMeasured = true;

        if (_queueCache != null)
        {
            var fetch = _queueCache.FetchNextBatch(startCrawlDepth, _firstInFirstOut);
            result = new PagesToCrawl { Pages = fetch.Pages, Remaining = fetch.Remaining };
            remainingIsMeasured = fetch.RemainingIsMeasured;
        }
        else
        {
            var fetchPagesToCrawlQuery = new FetchPagesToCrawlQuery(startCrawlDepth, _firstInFirstOut, _urlsPerSecond);
            result = DatabaseSession.Query(fetchPagesToCrawlQuery);
        }

        if (remainingIsMeasured)
        {
            // Remaining includes the pages being returned now, so subtract them.
            var databaseRemaining = result.Remaining - result.Pages.Count;
            Interlocked.Exchange(ref _databaseRemaining, databaseRemaining < 0 ? 0 : databaseRemaining);
        }
        else if (result.Pages.Count > 0)
        {
            // Not measured: subtract the batch just removed from the tracked count.
            Interlocked.Add(ref _databaseRemaining, -result.Pages.Count);
        }

        // This can only raise _urlsCrawled, and it compares against the progress total rather than
        // _urlsCrawled itself.
        if (result.Crawled > 0 && TotalUrlsCrawled < result.Crawled)
        {
            Interlocked.Exchange(ref _urlsCrawled, result.Crawled);
        }

        return result;
    }

    /// <summary>
    /// Records the hash and applies the HTML cap without buffering the page or raising the
    /// scheduled counters. Hash 0 or a hash already recorded returns false.
    /// </summary>
    public bool TryRecordDisallowedPage(long uriHash, bool isInternal, UriSource source)
    {
        if (uriHash == 0 || !_scheduledUriHashCache.Add(uriHash))
        {
            return false;
        }

        return TryIncrementHtmlPageScheduled(isInternal, source);
    }

    private bool TryIncrementHtmlPageScheduled(PageToCrawl page)
    {
        return TryIncrementHtmlPageScheduled(page.IsInternal, page.Source);
    }

    /// <summary>
    /// External pages and non-HTML sources always pass without being counted. With MaxPagesToCrawl
    /// at 500, the call that finds 499 counted raises it to 500 and passes; the next sets the flag
    /// and refuses. A MaxPagesToCrawl of 0 refuses the first internal HTML page.
    /// </summary>
    private bool TryIncrementHtmlPageScheduled(bool isInternal, UriSource source)
    {
        if (!isInternal || !source.IsHtmlSource())
        {
            return true;
        }

        if (_maxHtmlPagesQueueLimitBeenReached)
        {
            return false;
        }

        using (_maximumPagesToCrawlLimitQueueReachedLock.EnterScope())
        {
            if (_maxHtmlPagesQueueLimitBeenReached)
            {
                return false;
            }

            if (TotalHtmlPagesScheduled >= MaxPagesToCrawl)
            {
                _maxHtmlPagesQueueLimitBeenReached = true;
                _logger.Information("Maximum queue limit reached. Total HTML Pages Scheduled: {TotalHtmlPagesScheduled}, Max: {MaxPagesToCrawl}", TotalHtmlPagesScheduled, MaxPagesToCrawl);
                return false;
            }

            _pageSchedulerProgress.IncrementHtmlPagesScheduled();
            return true;
        }
    }

    private void IncrementHtmlPageCrawled(PageToCrawl page)
    {
        // Uses the same internal-and-HTML test as the scheduling cap.
        if (page.IsInternal && page.Source.IsHtmlSource())
        {
            _pageSchedulerProgress.IncrementHtmlPagesCrawled();
        }
    }

    /// <summary>
    /// Extra releases only cause an extra drain pass that finds the buffer empty. A signal after
    /// StopInsertFlusher has disposed the semaphore is ignored.
    /// </summary>
    private void SignalInsertFlush()
    {
        try
        {
            if (_insertSignal.CurrentCount == 0)
            {
                _insertSignal.Release();
            }
        }
        catch (ObjectDisposedException)
        { }
        catch (SemaphoreFullException)
        { }
    }

    /// <summary>
    /// Runs until cancelled. It wakes on a signal or the 250 ms timeout and drains chunks until the
    /// buffer is empty, while a write failure is logged and left for the next pass because
    /// DrainPendingInserts re-queues the pages.
    /// </summary>
    private void InsertFlushLoop()
    {
        var cancellationToken = _insertCancellation.Token;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A timeout just returns false, and the drain below runs either way.
                _insertSignal.Wait(InsertFlushInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            try
            {
                // Drain in chunks until the buffer is empty.
                while (DrainPendingInserts() > 0 && !cancellationToken.IsCancellationRequested)
                { }
            }
            catch (Exception ex)
            {
                // Rate-limited through _repeatedEvents, unlike the shutdown failure logged below.
                LogQueueCacheWriteFailed(ex);
            }
        }

        // Final drain on the flusher thread before it exits, so anything accepted after
        // StopInsertFlusher's wait is committed rather than left in the buffer.
        try
        {
            while (DrainPendingInserts() > 0)
            { }
        }
        catch (Exception ex)
        {
            LogShutdownDrainFailed(ex);
        }
    }

    private void LogQueueCacheWriteFailed(Exception exception)
    {
        if (_repeatedEvents.ShouldLog(_logger, QueueCacheWriteFailedTemplate, exception))
        {
            if (_isCloud)
            {
                _logger.Error(exception, QueueCacheWriteFailedTemplate, _websiteAuditCrawlId);
            }
            else
            {
                _logger.Warning(exception, QueueCacheWriteFailedTemplate, _websiteAuditCrawlId);
            }
        }
    }

    private void LogShutdownDrainFailed(Exception exception)
    {
        // Always log.
        if (_isCloud)
        {
            _logger.Error(exception, ShutdownDrainFailedTemplate, _websiteAuditCrawlId);
            return;
        }

        _logger.Warning(exception, ShutdownDrainFailedTemplate, _websiteAuditCrawlId);
    }

    /// <summary>
    /// Writes one chunk of up to 2000 pages under _insertLock and returns how many were written.
    /// With 2500 buffered, the first call writes 2000, the second writes 500 and the third returns
    /// 0.
    /// </summary>
    private int DrainPendingInserts()
    {
        using var insertScope = _insertLock.EnterScope();

        if (_pagesToInsert.IsEmpty)
        {
            return 0;
        }

        var batch = new List<PageToCrawl>(InsertChunkSize);
        while (batch.Count < InsertChunkSize && _pagesToInsert.TryDequeue(out var pageToCrawl))
        {
            batch.Add(pageToCrawl);
        }

        if (batch.Count == 0)
        {
            return 0;
        }

        var pagesToInsert = batch.ToArray();

        // Compute the url strings and URI hashes on the insert thread.
        foreach (var pageToCrawl in pagesToInsert)
        {
            pageToCrawl.FillUrlsAndUriHashes();
        }

        try
        {
            if (_queueCache != null)
            {
                _queueCache.InsertPages(pagesToInsert);
            }
            else
            {
                DatabaseSession.ExecuteCommand(new InsertPageToCrawlCommand(pagesToInsert, _logger, _repeatedEvents));
                // On the database path a passive WAL checkpoint follows every chunk.
                DatabaseSession.ExecutePassiveWalCheckPoint();
            }
        }
        catch
        {
            foreach (var pageToCrawl in pagesToInsert)
            {
                // Failed pages go back to the tail of the buffer, behind newer pages.
                // _pendingInsertCount was never decremented for them, so the totals stay right.
                _pagesToInsert.Enqueue(pageToCrawl);
            }

            throw;
        }

        // Counters change only after a successful write, moving pages from pending to stored.
        Interlocked.Add(ref _databaseRemaining, pagesToInsert.Length);
        Interlocked.Add(ref _pendingInsertCount, -pagesToInsert.Length);

        return pagesToInsert.Length;
    }

    /// <summary>
    /// Keeps draining until a call returns 0; an exception from a failed chunk propagates to the
    /// caller.
    /// </summary>
    private void FlushAllPendingInserts()
    {
        while (DrainPendingInserts() > 0)
        { }
    }

    /// <summary>
    /// Empties the insert buffer first, then writes the whole in-memory crawl queue in one call
    /// with no chunking. On failure those pages return to PagesToCrawl and the exception
    /// propagates, for example out of Finished.
    /// </summary>
    public void SaveScheduledUrls()
    {
        _logger.Information("Starting to save scheduled URLs");

        FlushAllPendingInserts();

        var urlsToSave = new List<PageToCrawl>();
        while (PagesToCrawl.TryDequeue(out var requestTask))
        {
            urlsToSave.Add(requestTask);
        }

        if (urlsToSave.Count == 0)
        {
            return;
        }

        var pagesToInsert = urlsToSave.ToArray();

        _logger.Information("Saving {Count} pages from queue to database", pagesToInsert.Length);

        try
        {
            if (_queueCache != null)
            {
                _queueCache.InsertPages(pagesToInsert);
            }
            else
            {
                DatabaseSession.ExecuteCommand(new InsertPageToCrawlCommand(pagesToInsert, _logger, _repeatedEvents));
            }
        }
        catch
        {
            foreach (var pageToCrawl in pagesToInsert)
            {
                PagesToCrawl.Enqueue(pageToCrawl);
            }

            throw;
        }

        // These pages were subtracted from _databaseRemaining when they were fetched, so they are
        // added back now.
        Interlocked.Add(ref _databaseRemaining, pagesToInsert.Length);
        _logger.Information("Successfully saved all scheduled URLs");
    }

    /// <summary>
    /// Stops the flusher before disposing the caches, so no drain runs against a disposed store.
    /// StopInsertFlusher logs its own failures, so Clear always goes on, and pages still buffered
    /// after that are discarded.
    /// </summary>
    public virtual void Clear()
    {
        _logger.Information("Clearing and disposing all scheduler resources");

        StopInsertFlusher();

        // Dispose each backing cache on its own: a failure in one must not skip the others.
        TryDispose(_scheduledUriHashCache, "scheduled URI hash cache");
        TryDispose(_excludedUriHashCache, "excluded URI hash cache");
        TryDispose(_queueCache, "page scheduler queue cache");

        _pagesToInsert?.Clear();
        PagesToCrawl?.Clear();
        Interlocked.Exchange(ref _databaseRemaining, 0);
        Interlocked.Exchange(ref _pendingInsertCount, 0);
        _urlsCrawled = 0;

        // Final visibility for any messages still within their suppression window.
        _repeatedEvents.LogSuppressedCounts();

        _logger.Information("Successfully cleared all scheduler resources");
    }

    /// <summary>
    /// Returns false until the service provider exists and when no config is registered.
    /// </summary>
    internal static bool IsCloudHost()
    {
        // This can be called too early, i.e., typically when running tests, which initialise config differently.
        if (StaticServiceProvider.ServiceCollection.Provider != null)
        {
            return StaticServiceProvider.ServiceCollection.GetService<DalrotixConfig>()?.IsCloud == true;
        }

        return false;
    }

    /// <summary>
    /// Null resources are skipped, and failures are logged rather than thrown so the next disposal
    /// still runs.
    /// </summary>
    private void TryDispose(IDisposable resource, string description)
    {
        try
        {
            resource?.Dispose();
        }
        catch (Exception ex)
        {
            if (_isCloud)
            {
                _logger.Error(ex, DisposeFailedTemplate, description);
            }
            else
            {
                _logger.Warning(ex, DisposeFailedTemplate, description);
            }
        }
    }

    /// <summary>
    /// Sets the stop flag under both locks, so only the first call does the work. It then waits for
    /// in-flight adds, drains on this thread, cancels the flusher and waits up to 30 s. If the
    /// drain throws, Cancel is skipped, and the flusher then leaves its loop through the
    /// ObjectDisposedException raised by the disposed signal.
    /// </summary>
    protected void StopInsertFlusher()
    {
        using (_stopInsertFlusherLock.EnterScope())
        {
            using (_cleanUpLock.EnterScope())
            {
                if (_insertFlushStopped)
                {
                    return;
                }

                // Fence additions before draining so nothing arrives as the final flush runs.
                _insertFlushStopped = true;
                // Pairs with the interlocked increment in TryEnterAdd, so the flag write is
                // visible before the in-progress count is read.
                Thread.MemoryBarrier();
            }

            try
            {
                WaitForAddsInProgress();

                FlushAllPendingInserts();

                _insertCancellation.Cancel();

                // On timeout disposal still goes ahead while the flusher may be mid-drain.
                if (!_insertFlushTask.Wait(TimeSpan.FromSeconds(30), CancellationToken.None))
                {
                    _logger.Warning("Background insert flusher did not stop within 30s");
                }
            }
            catch (Exception ex)
            {
                if (_isCloud)
                {
                    _logger.Error(ex, StopFlusherFailedTemplate, _websiteAuditCrawlId);
                }
                else
                {
                    _logger.Warning(ex, StopFlusherFailedTemplate, _websiteAuditCrawlId);
                }
            }
            finally
            {
                // Runs even after a timeout or failure, so a later SignalInsertFlush meets a
                // disposed semaphore and ignores it.
                _insertCancellation.Dispose();
                _insertSignal.Dispose();
                _repeatedEvents.LogSuppressedCounts();
            }
        }
    }

    /// <summary>
    /// Waits for registrations that incremented their counter before the fence to
    /// finish appending. Warns every 30 seconds while still waiting.
    /// </summary>
    private void WaitForAddsInProgress()
    {
        // There is no timeout: it spins until every registered add has called ExitAdd.
        var start = Stopwatch.GetTimestamp();
        var nextWarning = AddsInProgressWarningInterval;

        SpinWait spin = default;
        int inProgress;
        // CompareExchange with equal values is used as an atomic read of the counter.
        while ((inProgress = Interlocked.CompareExchange(ref _addsInProgress, 0, 0)) > 0)
        {
            var elapsed = Stopwatch.GetElapsedTime(start);
            // Warns at about 30 s, 60 s and so on: a warning at 31 s sets the next one for 61 s.
            if (elapsed >= nextWarning)
            {
                nextWarning = elapsed + AddsInProgressWarningInterval;
                _logger.Warning("Still waiting for {AddCount} page adds in progress before the final flush, {ElapsedMs} ms after the scheduler stopped accepting pages for {WebsiteAuditCrawlId}",
                    inProgress, (long)elapsed.TotalMilliseconds, _websiteAuditCrawlId);
            }

            spin.SpinOnce();
        }
    }

    /// <summary>
    /// A static field, initialised before any instance is used, so the wait loop can rely on it
    /// despite being declared last.
    /// </summary>
    private static readonly TimeSpan AddsInProgressWarningInterval = TimeSpan.FromSeconds(30);
}
