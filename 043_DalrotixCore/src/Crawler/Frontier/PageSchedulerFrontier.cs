/*
 * Schedules crawl pages by keeping a hash set of accepted URIs, buffering newly accepted pages in
 * memory and appending them in batches to a log store partitioned into depth bands. Adds go
 * through AddToDataSource, which checks membership, blocked external hosts and the HTML page cap,
 * then buffers the page; buffers flush at a threshold or when a dispatcher needs more work.
 * GetPageToCrawl takes from an in-memory dispatch queue, and when that is empty RefillAndTake
 * flushes buffers, reads the next batch after the band's last dispatched id, marks it dispatched
 * in the store and queues the rest. The remaining, pending and per-band backlog counters are
 * shared by these paths and changed only through interlocked or concurrent operations. Subclasses
 * supply BuildFromDataSource and can seed band cursors with InitDispatchStateFromStore before
 * dispatching.
 */
using System.Collections.Concurrent;
using Serilog;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.Queries;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.Processing;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Logging;

namespace Dalrotix.Core.Crawler.Frontier;

/// <summary>
/// Disk-backed frontier scheduler. Membership is held in a URI hash set; the frontier itself
/// lives in an on-disk, band-partitioned unconsumed log. The in-memory tier is bounded by small
/// dispatch buffers.
/// </summary>
public abstract class PageSchedulerFrontier : IProcessScheduler, IPageScheduler, IRetryOwnershipAware
{
    /// <summary>
    /// Rows read per refill: one goes to the caller and the rest go to the dispatch queue, so up to
    /// 999 pages are served without taking the refill lock.
    /// </summary>
    private const int DispatchBatchSize = 1000;
    /// <summary>
    /// At this buffer size an adding thread flushes only if it wins TryEnter on the flush lock;
    /// otherwise it carries on and leaves the flush to the lock holder.
    /// </summary>
    private const int PendingFlushThreshold = 1000;
    /// <summary>
    /// At this size adders wait on the flush lock instead of skipping, which bounds the buffer when
    /// opportunistic flushes keep losing the race.
    /// </summary>
    private const int PendingHardCap = 100_000;

    /// <summary>
    /// Also used as the key for throttling repeated failures in LogGetPageFailed.
    /// </summary>
    internal const string GetPageFailedTemplate =
        "Website Audit: Error whilst getting next PageToCrawl";

    private readonly ILogger _logger;
    private readonly RepeatedEventLog _repeatedEvents = new();

    // Decide cloud-vs-desktop log severity once, here, instead of per log event.
    private readonly bool _isCloud = PageSchedulerSqliteCache.IsCloudHost();

    /// <summary>
    /// Every accepted hash, whether appended, recorded as crawled or recorded as disallowed; it is
    /// the duplicate gate for all add paths and dispatch never removes from it.
    /// </summary>
    private readonly ConcurrentUriHashSet _membership;
    private readonly IExcludedUriHashCache _excludedUriHashCache;
    private readonly FrontierLogStore _store;
    private readonly IBlockedExternalHostErrorRepository? _blockedExternalHostErrorRepository;

    /// <summary>
    /// _pendingLock is held only for list adds and swaps; _flushLock serializes store appends, and
    /// FlushPendingAppendsLocked takes _pendingLock only while already holding _flushLock.
    /// </summary>
    private readonly Lock _pendingLock = new();
    private readonly Lock _flushLock = new();
    private readonly Lock _refillLock = new();
    private readonly Lock _cleanUpLock = new();
    /// <summary>
    /// Replaced rather than cleared on flush, so the taken batch can be written outside
    /// _pendingLock while adders fill a fresh list.
    /// </summary>
    private List<PageToCrawl> _pendingAppends = [];

    /// <summary>
    /// Pages counted into the buffer but not yet appended; it is raised before the page enters the
    /// list and lowered only after a successful store append.
    /// </summary>
    private int _pendingCount;
    /// <summary>
    /// Estimate of pages not yet handed out, lowered by one per dispatch and recomputed by
    /// ReconcileRemaining after each refill attempt.
    /// </summary>
    private int _urlsRemaining;
    private int _urlsCrawled;

    /// <summary>
    /// Pages already read and marked dispatched in the store but not yet returned to a caller.
    /// </summary>
    private readonly ConcurrentQueue<PageToCrawl> _dispatchQueue = new();
    /// <summary>
    /// Per band, the last store id dispatched; the next ReadNextBatch for that band starts after
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<int, long> _lastDispatchedId = new();
    /// <summary>
    /// Per band, appended but undispatched rows: seeded from the store cursors, raised after each
    /// append and lowered by each dispatched batch size.
    /// </summary>
    private readonly ConcurrentDictionary<int, long> _bandPending = new();

    private readonly Lock _maximumPagesToCrawlLimitQueueReachedLock = new();
    /// <summary>
    /// Latch read and set only under the lock above; nothing here sets it back to false, so once
    /// the cap is hit later HTML additions are refused without recounting.
    /// </summary>
    private bool _maxHtmlPagesQueueLimitBeenReached;

    private readonly PageSchedulerProgress _pageSchedulerProgress;
    private readonly PageSchedulerStageProgress _pageSchedulerStageProgress;

    protected PageSchedulerFrontier(
        IProcessDatabaseSession databaseSession,
        ILogger logger,
        ConcurrentUriHashSet membership,
        IExcludedUriHashCache excludedUriHashCache,
        FrontierLogStore store,
        IBlockedExternalHostErrorRepository? blockedExternalHostErrorRepository = null)
    {
        // Falls back to the unscoped logger if ForContext yields null.
        _logger = logger.ForContext(GetType()) ?? logger;
        DatabaseSession = databaseSession;
        _membership = membership;
        _excludedUriHashCache = excludedUriHashCache;
        _store = store;
        _blockedExternalHostErrorRepository = blockedExternalHostErrorRepository;

        _pageSchedulerProgress = new PageSchedulerProgress();
        _pageSchedulerStageProgress = new PageSchedulerStageProgress();
    }

    protected ConcurrentUriHashSet Membership => _membership;

    protected FrontierLogStore Store => _store;

    protected IExcludedUriHashCache ExcludedUriHashCache => _excludedUriHashCache;

    protected ILogger Logger => _logger;

    protected PageSchedulerProgress PageSchedulerProgress => _pageSchedulerProgress;

    protected PageSchedulerStageProgress PageSchedulerStageProgress => _pageSchedulerStageProgress;

    public IProcessDatabaseSession? DatabaseSession { get; init; }

    public int MaxPagesToCrawl { get; init; }

    public PageSchedulerCacheType SchedulerCacheType => PageSchedulerCacheType.FrontierSqlite;

    public int TotalUrlsCrawled => _pageSchedulerProgress.TotalCrawled;

    public int UrlsRemaining
    {
        // CompareExchange with 0 and 0 is an atomic read: it writes only when the value is already
        // 0, so nothing changes.
        get => Interlocked.CompareExchange(ref _urlsRemaining, 0, 0);
        set => Interlocked.Exchange(ref _urlsRemaining, value);
    }

    /// <summary>
    /// The setter ignores its value because the total is derived, e.g. 40 remaining plus 60 crawled
    /// reads as 100.
    /// </summary>
    public int TotalUrls { get => UrlsRemaining + TotalUrlsCrawled; set { } }

    public int TotalHtmlPagesCrawled => _pageSchedulerProgress.TotalHtmlPagesCrawled;

    public int TotalHtmlPagesScheduled => _pageSchedulerProgress.TotalHtmlPagesScheduled;

    public bool IsRunning { get; set; }

    public bool IsCancelled { get; set; }

    public bool IsFinished { get; set; }

    public Action<int, int>? LoadingScheduledUrls { get; set; }
    public Action<int>? ScheduledUrlsLoaded { get; set; }
    public Action? LoadedScheduledUrls { get; set; }

    public bool RetainDispatchEvidenceUntilCommitted { get; set; }

    /// <summary>
    /// Test/startup membership injection only. This intentionally does not create a pending log entry.
    /// </summary>
    public void SeedOwnedHashes(IReadOnlyList<long> uriHashes)
    {
        if (uriHashes == null)
        {
            return;
        }

        foreach (var uriHash in uriHashes)
        {
            // A zero hash counts as no hash on every add path and never enters membership.
            if (uriHash != 0)
            {
                _membership.Add(uriHash);
            }
        }
    }

    public void RemoveDispatchEvidence(IReadOnlyList<long> uriHashes)
    {
    }

    public void AcknowledgeCommitted(IReadOnlyList<long> urlHashes)
    {
        // No in-memory per-URL dispatch evidence exists. Intentional no-op: acknowledging a
        // commit changes no in-memory scheduler state.
    }

    public void AcknowledgeNoResult(IReadOnlyList<long> urlHashes)
    {
    }

    public void ResetSchedulerCrawlStage(SchedulerCrawlStage schedulerCrawlStage)
    {
        _logger.Information("Updating scheduler crawl stage to {SchedulerCrawlStage}", schedulerCrawlStage);
        _pageSchedulerStageProgress.SetSchedulerCrawlStage(schedulerCrawlStage);

        // Starting a stage also re-enables dispatch: HasQueuedPages reports nothing while
        // IsRunning is false, and GetPageToCrawl returns null while IsCancelled is set.
        IsRunning = true;
        IsCancelled = false;
        IsFinished = false;
    }

    public void InitPageSchedulerProgress(CrawlCounts crawlCounts)
    {
        _pageSchedulerProgress.SetCrawled(crawlCounts.Crawled);
        _pageSchedulerProgress.SetScheduled(crawlCounts.Remaining);
        _pageSchedulerProgress.SetHtmlPagesCrawled(crawlCounts.HtmlPagesCrawled);
        // The cap check compares against every HTML page ever scheduled, so crawled pages are
        // included: 30 crawled plus 20 still scheduled gives 50.
        var scheduledHtmlPages = crawlCounts.HtmlPagesScheduled + crawlCounts.HtmlPagesCrawled;
        _pageSchedulerProgress.SetHtmlPagesScheduled(scheduledHtmlPages);
    }

    /// <summary>
    /// Call before dispatching, otherwise GetOrAdd starts a band's cursor at 0; with 500 appended
    /// and 200 dispatched, the band's backlog starts at 300.
    /// </summary>
    protected void InitDispatchStateFromStore(IReadOnlyDictionary<int, FrontierCursorState> cursors)
    {
        foreach (var (band, state) in cursors)
        {
            _lastDispatchedId[band] = state.DispatchedThroughId;
            _bandPending[band] = state.AppendedCount - state.DispatchedCount;
        }
    }

    public bool HasQueuedPages()
    {
        // False before ResetSchedulerCrawlStage and after Finished or Cancel, whatever is still
        // stored.
        if (IsCancelled || !IsRunning)
        {
            return false;
        }

        if (UrlsRemaining > 0)
        {
            return true;
        }

        // Covers pages in the queue or buffer when the remaining estimate reads zero.
        return !_dispatchQueue.IsEmpty || Volatile.Read(ref _pendingCount) > 0;
    }

    public void IncrementCrawled(bool isInternal)
    {
        _pageSchedulerStageProgress.IncrementCrawled();
        _pageSchedulerProgress.IncrementCrawled();
        Interlocked.Increment(ref _urlsCrawled);
    }

    public void IncrementCrawled(CrawledPage page)
    {
        // Also keeps the HTML-pages-crawled counter accurate.
        _pageSchedulerStageProgress.IncrementCrawled();
        IncrementHtmlPageCrawled(page);
        _pageSchedulerProgress.IncrementCrawled();
        Interlocked.Increment(ref _urlsCrawled);
    }

    public bool HasMaxQueueLimitBeenReached()
    {
        // Shares the lock with TryIncrementHtmlPageScheduled, so the latch and count are read
        // consistently with concurrent increments.
        using var queueLockResult = _maximumPagesToCrawlLimitQueueReachedLock.EnterScope();

        if (_maxHtmlPagesQueueLimitBeenReached)
        {
            return true;
        }

        // MaxPagesToCrawl defaults to 0, so unless it is set the first check latches the limit.
        if (TotalHtmlPagesScheduled >= MaxPagesToCrawl)
        {
            _maxHtmlPagesQueueLimitBeenReached = true;
            _logger.Information("Maximum queue limit reached. Total URLs: {TotalUrls}, Max: {MaxPagesToCrawl}",
                TotalUrls, MaxPagesToCrawl);
            return true;
        }

        return false;
    }

    public void Finished()
    {
        // The unlocked test is a fast exit; the locked repeat stops two concurrent callers from
        // both flushing and changing state.
        if (IsCancelled || IsFinished)
        {
            return;
        }

        using var cleanUpLockResult = _cleanUpLock.EnterScope();

        if (IsCancelled || IsFinished)
        {
            return;
        }

        IsRunning = false;

        _logger.Information("Flushing pending pages before marking as finished");
        // Runs before IsFinished is set, so buffered pages reach the store and are checkpointed
        // first.
        SaveScheduledUrls();

        _logger.Information("Marking scheduler as finished");
        IsFinished = true;
    }

    public void Cancel()
    {
        if (IsCancelled || IsFinished)
        {
            return;
        }

        // Unlike Finished, no flush happens here, so buffered pages stay only in memory.
        using var cleanUpLockResult = _cleanUpLock.EnterScope();

        if (IsCancelled || IsFinished)
        {
            return;
        }

        IsRunning = false;

        _logger.Information("Marking scheduler as cancelled");
        IsCancelled = true;
    }

    public void ClearExcludedUris()
    {
        _excludedUriHashCache.Clear();
    }

    public void AddCrawledTimeToFirstByte(bool isInternal, double timeToFirstByte)
    {
        // Frontier tracks no per-page timing. Intentional no-op.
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

    public bool IsExcludedOrScheduled(long uriHash)
    {
        // Crawled and disallowed hashes also count as scheduled, since every add path shares the
        // membership set.
        return _membership.Contains(uriHash) || _excludedUriHashCache.Contains(uriHash);
    }

    public bool IsExcludedOrScheduled(PageToCrawl page)
    {
        return IsExcludedOrScheduled(page.UriHash);
    }

    public bool IsScheduled(long uriHash)
    {
        return _membership.Contains(uriHash);
    }

    public bool AddAsScheduledAndCrawled(PageToCrawl page)
    {
        return AddAsScheduledAndCrawled(page, out _);
    }

    public bool AddAsScheduledAndCrawled(PageToCrawl page, out bool alreadyRecorded)
    {
        alreadyRecorded = false;

        if (!AddAsScheduledAndCrawled(page.UriHash, page.IsInternal))
        {
            // A zero hash also fails the call above, but it is not reported as already recorded.
            alreadyRecorded = page.UriHash != 0;
            return false;
        }

        // When the HTML cap refuses, the hash stays a member and the scheduled counters stay
        // raised, so a later call with the same hash reports alreadyRecorded.
        if (!TryIncrementHtmlPageScheduled(page))
        {
            return false;
        }

        IncrementHtmlPageCrawled(page);

        return true;
    }

    public bool AddAsScheduledAndCrawled(long uriHash, bool isInternal)
    {
        // Fast path: membership + inline scheduled-stage counter only. Never touches the
        // frontier log or the HTML-pages-scheduled counter (callers that need those updated
        // use AddAsScheduledAndCrawled(page)).
        if (uriHash == 0 || !_membership.Add(uriHash))
        {
            return false;
        }

        _pageSchedulerProgress.IncrementScheduled();
        _pageSchedulerStageProgress.IncrementScheduled();

        return true;
    }

    public void AddAsScheduledAndCrawled(IEnumerable<PageToCrawl> pages)
    {
        foreach (var page in pages)
        {
            // Goes through the shared recorder (same PageToCrawl object instances, same
            // TryIncrementHtmlPageScheduled call sites) so it can never drift from the
            // per-page AddAsScheduledAndCrawled (PageToCrawl) counter semantics.
            if (AddAsScheduledAndCrawled(page.UriHash, page.IsInternal) && TryIncrementHtmlPageScheduled(page))
            {
                IncrementHtmlPageCrawled(page);
            }
        }
    }

    public void AddAsScheduled(PageToCrawl page)
    {
        AddToDataSource(page);
    }

    public void AddAsScheduled(IEnumerable<PageToCrawl> pages)
    {
        foreach (var page in pages)
        {
            AddToDataSource(page);
        }
    }

    private void AddToDataSource(PageToCrawl pageToCrawl)
    {
        // Membership is claimed first, so a page later dropped for a blocked host or the HTML cap
        // stays a member and cannot be added again.
        if (pageToCrawl == null || pageToCrawl.UriHash == 0 || !_membership.Add(pageToCrawl.UriHash))
        {
            return;
        }

        if (!pageToCrawl.IsInternal)
        {
            // Only external pages are checked here; at dispatch RefillAndTake also filters
            // subdomain pages.
            var blocked = _blockedExternalHostErrorRepository?.IsBlocked(pageToCrawl.UriHostHash) ?? false;
            if (blocked)
            {
                return;
            }
        }

        if (!TryIncrementHtmlPageScheduled(pageToCrawl))
        {
            return;
        }

        _pageSchedulerProgress.IncrementScheduled();
        _pageSchedulerStageProgress.IncrementScheduled();

        Interlocked.Increment(ref _pendingCount);
        Interlocked.Increment(ref _urlsRemaining);

        int seen;
        using (_pendingLock.EnterScope())
        {
            _pendingAppends.Add(pageToCrawl);
            seen = _pendingAppends.Count;
        }

        // With 1000 to 99,999 buffered a flush is attempted only if the lock is free; from 100,000
        // the adder waits for the lock.
        if (seen >= PendingHardCap)
        {
            FlushPendingAppends();
        }
        else if (seen >= PendingFlushThreshold && _flushLock.TryEnter())
        {
            try
            {
                FlushPendingAppendsLocked();
            }
            finally
            {
                _flushLock.Exit();
            }
        }
    }

    public virtual PageToCrawl? GetPageToCrawl(int startCrawlDepth = 0)
    {
        if (IsCancelled)
        {
            return null;
        }

        try
        {
            // Lock-free fast path; each dequeue lowers the remaining estimate by one.
            if (_dispatchQueue.TryDequeue(out var fast))
            {
                Interlocked.Decrement(ref _urlsRemaining);
                return fast;
            }

            return RefillAndTake(startCrawlDepth);
        }
        catch (Exception ex)
        {
            // Refill failures, including store errors rethrown by a flush, are logged and end in
            // null, the same result as an empty frontier.
            LogGetPageFailed(ex);
        }

        return null;
    }

    private void LogGetPageFailed(Exception exception)
    {
        // Repeated identical failures (typically a sustained DB outage) are throttled.
        if (!_repeatedEvents.ShouldLog(_logger, GetPageFailedTemplate, exception))
        {
            return;
        }

        // The same failure is logged as an error on cloud hosts and as a warning elsewhere.
        if (_isCloud)
        {
            _logger.Error(exception, GetPageFailedTemplate);
        }
        else
        {
            _logger.Warning(exception, GetPageFailedTemplate);
        }
    }

    private PageToCrawl? RefillAndTake(int startCrawlDepth)
    {
        using var refillLock = _refillLock.EnterScope();

        // Another thread may have refilled while this one waited; taking from the queue first
        // avoids reading a new batch ahead of those pages.
        if (_dispatchQueue.TryDequeue(out var raced))
        {
            Interlocked.Decrement(ref _urlsRemaining);
            return raced;
        }

        // Pages still in the buffer are appended first so ReadNextBatch can see them.
        FlushPendingAppends();

        // Only one band is read per refill, chosen from Item1 of the depth range for
        // startCrawlDepth.
        var band = FrontierBands.FromDepthRange(SchedulerCrawlStageHelper.MinAnMaxDepthRange(startCrawlDepth).Item1);
        var lastId = _lastDispatchedId.GetOrAdd(band, 0L);
        var batch = _store.ReadNextBatch(band, lastId, DispatchBatchSize);

        // Nothing is marked dispatched; the estimate is recomputed and null signals an empty band.
        if (batch.Entries.Count == 0)
        {
            ReconcileRemaining(band);
            return null;
        }

        long htmlPagesDispatched = 0;
        PageToCrawl? first = null;

        foreach (var entry in batch.Entries)
        {
            var page = entry.Page;

            // Counted before the block check, so skipped rows still add to the HTML dispatched
            // count.
            if (page.IsInternal && page.Source.IsHtmlSource())
            {
                htmlPagesDispatched++;
            }

            // Skip pages behind a blocked external host. The frontier cursor still advances
            // past the row (MarkDispatched below covers batch.LastId).
            if ((!page.IsInternal || page.IsSubDomain)
                && (_blockedExternalHostErrorRepository?.IsBlocked(page.UriHostHash) ?? false))
            {
                continue;
            }

            // If every row in the batch is blocked, first stays null and the call returns null
            // even though rows were dispatched.
            if (first == null)
            {
                first = page;
            }
            else
            {
                _dispatchQueue.Enqueue(page);
            }
        }

        // Covers the whole batch, skipped rows included: with 1000 rows and 3 blocked, the cursor
        // moves past all 1000, 1 is returned and 996 are queued.
        _store.MarkDispatched(band, batch.LastId, batch.Entries.Count, htmlPagesDispatched);
        _lastDispatchedId[band] = batch.LastId;
        _bandPending.AddOrUpdate(band, 0L, (_, current) => current - batch.Entries.Count);
        ReconcileRemaining(band);

        return first;
    }

    private void ReconcileRemaining(int band)
    {
        _bandPending.TryGetValue(band, out var pendingInBand);

        // Band backlog plus dispatch queue plus buffer, e.g. 250 + 999 + 10 gives 1259; the long
        // sum is clamped to 0..int.MaxValue before storing.
        var remaining = pendingInBand
            + _dispatchQueue.Count
            + Volatile.Read(ref _pendingCount);

        Interlocked.Exchange(
            ref _urlsRemaining,
            (int)Math.Max(0, Math.Min(int.MaxValue, remaining)));
    }

    public bool TryRecordDisallowedPage(long uriHash, bool isInternal, UriSource source)
    {
        // Membership atomicity only: we do NOT append the page to the frontier. The
        // HTML-pages-scheduled counter is still enforced inside the limit lock.
        if (uriHash == 0 || !_membership.Add(uriHash))
        {
            return false;
        }

        // A disallowed HTML page takes a slot under the cap, but the scheduled counters, remaining
        // estimate and store are untouched.
        return TryIncrementHtmlPageScheduled(isInternal, source);
    }

    private bool TryIncrementHtmlPageScheduled(PageToCrawl page)
    {
        return TryIncrementHtmlPageScheduled(page.IsInternal, page.Source);
    }

    private bool TryIncrementHtmlPageScheduled(bool isInternal, UriSource source)
    {
        // External or non-HTML pages always pass and never count against the cap.
        if (!isInternal || !source.IsHtmlSource())
        {
            return true;
        }

        using var queueLockResult = _maximumPagesToCrawlLimitQueueReachedLock.EnterScope();

        if (_maxHtmlPagesQueueLimitBeenReached)
        {
            return false;
        }

        // With a maximum of 100, a count of 99 is raised to 100 and accepted, while a count of 100
        // latches the limit and is refused.
        if (TotalHtmlPagesScheduled >= MaxPagesToCrawl)
        {
            _maxHtmlPagesQueueLimitBeenReached = true;
            _logger.Information(
                "Maximum queue limit reached. Total HTML Pages Scheduled: {TotalHtmlPagesScheduled}, Max: {MaxPagesToCrawl}",
                TotalHtmlPagesScheduled, MaxPagesToCrawl);
            return false;
        }

        // Serialized with HasMaxQueueLimitBeenReached() above: the `TotalHtmlPagesScheduled`
        // check + this increment must be one atomic step, or the cap can be exceeded under
        // concurrent additions.
        _pageSchedulerProgress.IncrementHtmlPagesScheduled();

        return true;
    }

    private void IncrementHtmlPageCrawled(PageToCrawl page)
    {
        // Same condition as the cap check, so crawled and scheduled HTML counts cover the same set
        // of pages.
        if (page.IsInternal && page.Source.IsHtmlSource())
        {
            _pageSchedulerProgress.IncrementHtmlPagesCrawled();
        }
    }

    private void IncrementHtmlPageCrawled(CrawledPage page)
    {
        if (page.IsInternal && page.Source.IsHtmlSource())
        {
            _pageSchedulerProgress.IncrementHtmlPagesCrawled();
        }
    }

    private void FlushPendingAppends()
    {
        using var flushLock = _flushLock.EnterScope();
        FlushPendingAppendsLocked();
    }

    private void FlushPendingAppendsLocked()
    {
        // Loops until the buffer is empty because adders can refill it while a batch is being
        // written.
        while (true)
        {
            List<PageToCrawl> batch;

            using (_pendingLock.EnterScope())
            {
                if (_pendingAppends.Count == 0)
                {
                    return;
                }

                batch = _pendingAppends;
                _pendingAppends = [];
            }

            try
            {
                foreach (var page in batch)
                {
                    page.FillUrlsAndUriHashes();
                }

                _store.Append(batch);
            }
            catch
            {
                // On failure the batch is put back ahead of pages added since, keeping their
                // order, and the exception is rethrown; the counters below are skipped, so they
                // still match the buffer.
                using (_pendingLock.EnterScope())
                {
                    batch.AddRange(_pendingAppends);
                    _pendingAppends = batch;
                }

                throw;
            }

            // Band counts are raised only after the store append succeeds.
            foreach (var (band, count) in CountPerBand(batch))
            {
                _bandPending.AddOrUpdate(band, count, (_, current) => current + count);
            }

            Interlocked.Add(ref _pendingCount, -batch.Count);
        }
    }

    public void SaveScheduledUrls()
    {
        _logger.Information("Flushing {Pending} buffered pages to the frontier log", _pendingCount);
        FlushPendingAppends();
        // The checkpoint follows the flush, so it includes the pages just appended.
        _store.Checkpoint();
        _logger.Information("Frontier log flushed and checkpointed");
    }

    /// <summary>
    /// Skips the membership check, blocked-host filter, HTML cap and scheduled counters; only the
    /// band backlogs and the remaining estimate are raised.
    /// </summary>
    protected void AppendBypassingMembership(IReadOnlyList<PageToCrawl> pages)
    {
        if (pages == null || pages.Count == 0)
        {
            return;
        }

        _store.Append(pages);
        foreach (var (band, count) in CountPerBand(pages))
        {
            _bandPending.AddOrUpdate(band, count, (_, current) => current + count);
        }

        Interlocked.Add(ref _urlsRemaining, pages.Count);
    }

    private static Dictionary<int, long> CountPerBand(IReadOnlyList<PageToCrawl> pages)
    {
        var counts = new Dictionary<int, long>();

        foreach (var page in pages)
        {
            // Rows are grouped by FrontierBands.FromDepth of each page's CrawlDepth, the same
            // banding used when raising _bandPending.
            var band = FrontierBands.FromDepth(page.CrawlDepth);
            counts.TryGetValue(band, out var current);
            counts[band] = current + 1;
        }

        return counts;
    }

    public virtual void Clear()
    {
        _logger.Information("Clearing and disposing all scheduler resources");
        // Setting IsFinished first makes later Finished and Cancel calls return immediately.
        IsFinished = true;

        // The resources are disposed before the buffers and queue are emptied.
        _membership?.Dispose();
        _excludedUriHashCache?.Dispose();
        _store?.Dispose();

        using (_pendingLock.EnterScope())
        {
            _pendingAppends.Clear();
        }

        _dispatchQueue.Clear();
        // Plain writes, with no interlocked operations or locks on these counters.
        _pendingCount = 0;
        _urlsRemaining = 0;
        _urlsCrawled = 0;

        _repeatedEvents.LogSuppressedCounts();

        _logger.Information("Successfully cleared all scheduler resources");
    }

    public abstract void BuildFromDataSource(int currentCrawlDepth = -1);
}
