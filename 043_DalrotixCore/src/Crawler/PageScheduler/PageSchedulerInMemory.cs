/*
 * Hands out pages to crawl from an in-memory queue that is refilled in batches from the audit
 * database. Newly discovered pages are buffered in a concurrent bag and written to the database
 * just before each refill, or when the scheduler finishes. A scheduled-hash cache and an
 * excluded-hash cache drop duplicate URIs before they reach the buffer, and one shared lock caps
 * internal HTML pages at MaxPagesToCrawl. GetPageToCrawl lets one caller in at a time; on an empty
 * queue it flushes the buffer, fetches a batch, returns its first page, enqueues the rest, deletes
 * the batch from PageToCrawl and backs it up to QueuedPageToCrawl. Finished and Cancel are
 * one-shot transitions guarded by a double-checked lock.
 */
using System.Collections.Concurrent;
using System.Data;
using Dapper;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Crawler.Command;
using Dalrotix.Core.Crawler.Queries;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.Processing;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Crawler.PageScheduler;

/// <summary>
/// Base class for page schedulers that cache pages to be crawled on disk, with an in-memory queue to hand-out pages in a deterministic order.
/// Pages are removed from the queue in FIFO or depth order, depending on the input knobs
///
/// Classes extending this class must implement the BuildFromDataSource method to populate the queue from the Scheduled Urls saved in the Audit Database.
/// </summary>
public abstract class PageSchedulerInMemory : IProcessScheduler, IPageScheduler, IRetryOwnershipAware
{
    /// <summary>
    /// Serves both as the error message and as the key under which _repeatedEvents throttles
    /// repeated dequeue failures.
    /// </summary>
    internal const string GetPageFailedTemplate = "Website Audit: Error whilst getting next PageToCrawl";

    /// <summary>
    /// Passed to FetchPagesToCrawlQuery; when true, batches come back in Id order instead of
    /// crawl-depth order.
    /// </summary>
    private readonly bool _firstInFirstOut;
    private readonly ILogger _logger;

    /// <summary>
    /// The same throttle is handed to the insert commands, and Clear writes out its suppressed
    /// counts.
    /// </summary>
    private readonly RepeatedEventLog _repeatedEvents = new();

    private readonly ScheduledUriHashCache _scheduledUriHashCache;
    private readonly ExcludedUriHashCache _excludedUriHashCache;
    private readonly IBlockedExternalHostErrorRepository? _blockedExternalHostErrorRepository;

    /// <summary>
    /// Taken by both Finished and Cancel, so only the first of them to get in sets a terminal
    /// state.
    /// </summary>
    private readonly Lock _cleanUpLock = new();

    /// <summary>
    /// A single slot, so only one caller at a time can dequeue or trigger a refill in
    /// GetPageToCrawl.
    /// </summary>
    private readonly SemaphoreSlim _fetchingPageToCrawlSemaphore;
    /// <summary>
    /// Second lock inside SaveScheduledAndFetch around the flush, fetch, delete and backup
    /// sequence.
    /// </summary>
    private readonly Lock _fetchPagesToCrawlLocker = new ();

    private volatile int _urlsCrawled;
    /// <summary>
    /// Incremented when a page is buffered and decremented when one is handed out. Each batch fetch
    /// overwrites it with the database's remaining count.
    /// </summary>
    private volatile int _urlsRemaining;

    /// <summary>
    /// Guards the sticky limit flag together with the HTML check-and-increment, so two threads
    /// cannot both take the last slot.
    /// </summary>
    private readonly Lock _maximumPagesToCrawlLimitQueueReachedLock = new();

    /// <summary>
    /// New pages not yet written to the database. Adds and the copy-and-clear in
    /// SaveQueuedPagesToDatabase both lock on this bag, so no Add can fall between ToArray and
    /// Clear.
    /// </summary>
    private readonly ConcurrentBag<PageToCrawl> _pagesToInsert;

    /// <summary>
    /// Nothing in this class resets the flag once set, so every later internal HTML page is
    /// refused.
    /// </summary>
    private bool _maxHtmlPagesQueueLimitBeenReached;

    // Dispatch/progress metrics
    private readonly PageSchedulerProgress _pageSchedulerProgress;
    private readonly PageSchedulerStageProgress _pageSchedulerStageProgress;

    protected ScheduledUriHashCache ScheduledUriHashHashCache => _scheduledUriHashCache;
    protected PageSchedulerProgress PageSchedulerProgress => _pageSchedulerProgress;
    protected PageSchedulerStageProgress PageSchedulerStageProgress => _pageSchedulerStageProgress;

    protected PageSchedulerInMemory(
        bool firstInFirstOut,
        IProcessDatabaseSession databaseSession,
        ILogger logger,
        IBlockedExternalHostErrorRepository? blockedExternalHostErrorRepository = null)
    {
        SchedulerCacheType = PageSchedulerCacheType.InMemory;

        _firstInFirstOut = firstInFirstOut;
        // ForContext tags log events with the concrete subclass type.
        _logger = logger.ForContext(GetType()) ?? logger;
        DatabaseSession = databaseSession;
        _scheduledUriHashCache = new ScheduledUriHashCache();
        _excludedUriHashCache = new ExcludedUriHashCache();
        _blockedExternalHostErrorRepository = blockedExternalHostErrorRepository;
        PagesToCrawl = new ConcurrentQueue<PageToCrawl>();

        _pagesToInsert = [];
        _fetchingPageToCrawlSemaphore = new SemaphoreSlim(1);

        _pageSchedulerProgress = new PageSchedulerProgress();
        _pageSchedulerStageProgress = new PageSchedulerStageProgress();
    }

    public abstract void BuildFromDataSource(int currentCrawlDepth = -1);

    public IProcessDatabaseSession DatabaseSession { get; init; }

    public int MaxPagesToCrawl { get; init; }

    public int TotalUrlsCrawled => _pageSchedulerProgress.TotalCrawled;

    public int UrlsRemaining
    {
        // A CompareExchange whose value and comparand are equal acts as an atomic read.
        get => Interlocked.CompareExchange(ref _urlsRemaining, 0, 0);
        set => Interlocked.Exchange(ref _urlsRemaining, value);
    }


    public int TotalUrls
    {
        // Computed from the two counters; for example, 40 remaining plus 60 crawled gives 100.
        get => UrlsRemaining + TotalUrlsCrawled;
        set { }
    }

    public int TotalHtmlPagesCrawled => _pageSchedulerProgress.TotalHtmlPagesCrawled;
    public int TotalHtmlPagesScheduled => _pageSchedulerProgress.TotalHtmlPagesScheduled;

    public bool IsRunning { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsFinished { get; set; }

    public ConcurrentQueue<PageToCrawl> PagesToCrawl { get; private set; }

    public PageSchedulerCacheType SchedulerCacheType { get; }

    public Action<int, int>? LoadingScheduledUrls { get; set; }
    public Action<int>? ScheduledUrlsLoaded { get; set; }
    public Action? LoadedScheduledUrls { get; set; }

    public bool RetainDispatchEvidenceUntilCommitted { get; set; }

    /// <summary>
    /// Marks hashes as scheduled without touching progress counters, so later AddAsScheduled calls
    /// for them are ignored. A null list returns at once, and zero hashes are skipped.
    /// </summary>
    public void SeedOwnedHashes(IReadOnlyList<long> uriHashes)
    {
        if (uriHashes == null)
            return;

        foreach (long hash in uriHashes)
        {
            if (hash == 0)
                continue;

            _scheduledUriHashCache.Add(hash);
        }
    }

    /// <summary>
    /// Removes the hashes from both PageToCrawl and QueuedPageToCrawl. Nothing runs for a null or
    /// empty list or a missing session.
    /// </summary>
    public void RemoveDispatchEvidence(IReadOnlyList<long> uriHashes)
    {
        if (uriHashes == null || uriHashes.Count == 0 || DatabaseSession == null)
            return;

        DatabaseSession.ExecuteCommand(new DeleteOwnedHashesCommand(uriHashes));
    }

    /// <summary>
    /// Permanent/finalized work may clear the temporary queue backup. PageToCrawl stays as
    /// scheduler/frontier dedupe evidence until the full audit completes or cleanup runs.
    /// </summary>
    public void AcknowledgeCommitted(IReadOnlyList<long> urlHashes)
    {
        // PageToCrawl rows are scheduler/frontier dedupe evidence for the full audit.
    }

    /// <summary>
    /// No-result acknowledgements (for example filter-only route failures) may keep the
    /// PageToCrawl evidence so skipped routes do not become rediscoverable on the next tick.
    /// </summary>
    public void AcknowledgeNoResult(IReadOnlyList<long> urlHashes)
    {
        // The queue backup is deleted here only while evidence is retained; otherwise
        // SaveScheduledAndFetch runs DeletePageToCrawlQueueCommand on every batch.
        if (urlHashes == null || urlHashes.Count == 0 || DatabaseSession == null || !RetainDispatchEvidenceUntilCommitted)
            return;

        DatabaseSession.ExecuteCommand(new DeleteQueueBackupCommand(urlHashes));
    }

    private sealed class DeleteQueueBackupCommand : IDatabaseCommand
    {
        /// <summary>
        /// Bounds each IN list; for example, 600 hashes run as statements of 250, 250 and 100.
        /// </summary>
        private const int ChunkSize = 250;

        private readonly IReadOnlyList<long> _hashes;

        public DeleteQueueBackupCommand(IReadOnlyList<long> uriHashes)
        {
            _hashes = uriHashes;
        }

        public void Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            const string sql = "DELETE FROM QueuedPageToCrawl WHERE UriHash IN @Hashes";
            foreach (var batch in _hashes.Chunk(ChunkSize))
            {
                // Dapper expands the array parameter into the IN list.
                connection.Execute(sql, new { Hashes = batch }, transaction);
            }
        }
    }

    private sealed class DeleteOwnedHashesCommand : IDatabaseCommand
    {
        private const int ChunkSize = 250;

        private readonly IReadOnlyList<long> _hashes;

        public DeleteOwnedHashesCommand(IReadOnlyList<long> uriHashes)
        {
            _hashes = uriHashes;
        }

        public void Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            foreach (var batch in _hashes.Chunk(ChunkSize))
            {
                // Both tables are cleared chunk by chunk under the same transaction.
                connection.Execute("DELETE FROM PageToCrawl WHERE UriHash IN @Hashes", new { Hashes = batch }, transaction);
                connection.Execute("DELETE FROM QueuedPageToCrawl WHERE UriHash IN @Hashes", new { Hashes = batch }, transaction);
            }
        }
    }

    public void ResetSchedulerCrawlStage(SchedulerCrawlStage schedulerCrawlStage)
    {
        _logger.Information("Updating scheduler crawl stage to {SchedulerCrawlStage}", schedulerCrawlStage);

        // Resets the flags so HasQueuedPages reports work again and Finished or Cancel can take
        // effect for the new stage.
        _pageSchedulerStageProgress.SetSchedulerCrawlStage(schedulerCrawlStage);
        IsRunning = true;
        IsCancelled = false;
        IsFinished = false;
    }

    /// <summary>
    /// Restores counters from persisted counts. The HTML scheduled total includes pages already
    /// crawled, so 30 still scheduled plus 70 crawled counts 100 against MaxPagesToCrawl.
    /// </summary>
    public void InitPageSchedulerProgress(CrawlCounts crawlCounts)
    {
        _pageSchedulerProgress.SetCrawled(crawlCounts.Crawled);
        _pageSchedulerProgress.SetScheduled(crawlCounts.Remaining);

        _pageSchedulerProgress.SetHtmlPagesCrawled(crawlCounts.HtmlPagesCrawled);
        
        int totalScheduledHtmlPages = crawlCounts.HtmlPagesScheduled + crawlCounts.HtmlPagesCrawled;
        _pageSchedulerProgress.SetHtmlPagesScheduled(totalScheduledHtmlPages);
    }

    /// <inheritdoc />
    public bool HasQueuedPages()
    {
        // A cancelled or stopped scheduler reports no queued pages, whatever the counters say.
        if (IsCancelled)
            return false;

        if (!IsRunning)
            return false;

        if (UrlsRemaining > 0)
            return true;

        // Still catches pages held in memory after a batch fetch has set the counter to the
        // database count.
        if (PagesToCrawl.Count > 0 || _pagesToInsert.Count > 0)
            return true;

        return false;
    }

    /// <inheritdoc />
    public void IncrementCrawled(bool isInternal)
    {
        // Bumps only the stage and overall crawled counters; the CrawledPage overload below also
        // counts internal HTML pages.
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

    /// <inheritdoc />
    public bool HasMaxQueueLimitBeenReached()
    {
        // Uses the same lock as TryIncrementHtmlPageScheduled, and the flag is sticky. For
        // example, with MaxPagesToCrawl at 100 and 100 HTML pages scheduled, this sets the flag
        // and returns true from then on.
        using var _ = _maximumPagesToCrawlLimitQueueReachedLock.EnterScope();
        
        if (_maxHtmlPagesQueueLimitBeenReached)
            return true;
        
        if (TotalHtmlPagesScheduled < MaxPagesToCrawl)
            return false;

        _maxHtmlPagesQueueLimitBeenReached = true;
        _logger.Information("Maximum queue limit reached. Total URLs: {TotalUrls}, Max: {MaxPagesToCrawl}",
            TotalUrls, MaxPagesToCrawl);
        
        return true;
    }

    /// <inheritdoc />
    public void Finished()
    {
        // As soon as scheduler has been cancelled, we should stop everything, so don't continue with uncancellable process
        if (IsCancelled || IsFinished)
            return;

        // The unlocked check is a fast path; the re-check under the lock stops a concurrent Cancel
        // or Finished from being overwritten.
        using var _ = _cleanUpLock.EnterScope();

        if (IsCancelled || IsFinished)
            return;

        // IsRunning is cleared before the flush, so HasQueuedPages already reports false while
        // pages are being saved.
        IsRunning = false;

        _logger.Information("Flushing pending pages before marking as finished");

        // Writes both the buffer and any undispatched queue contents back to the database, so they
        // persist past the finish.
        SaveScheduledUrls();

        _logger.Information("Marking scheduler as finished");
        IsFinished = true;
    }

    public void Cancel()
    {
        // We should only cancel cleanly once
        if (IsCancelled || IsFinished)
            return;

        using var _ = _cleanUpLock.EnterScope();

        // If finished already, we want to retain the Finished status
        if (IsCancelled || IsFinished)
            return;

        // Unlike Finished, nothing is saved; buffered and queued pages stay where they are.
        IsRunning = false;

        _logger.Information("Marking scheduler as cancelled");
        IsCancelled = true;
    }

    /// <inheritdoc />
    public void ClearExcludedUris()
    {
        _excludedUriHashCache.Clear();
    }

    /// <inheritdoc />
    public void AddCrawledTimeToFirstByte(bool isInternal, double timeToFirstByte)
    {
    }

    /// <inheritdoc />
    public bool IsExcluded(long uriHash)
    {
        return _excludedUriHashCache.Contains(uriHash);
    }

    /// <inheritdoc />
    public void Exclude(long uriHash)
    {
        _excludedUriHashCache.Add(uriHash);
    }

    /// <inheritdoc />
    public bool RemoveFromExcluded(long uriHash)
    {
        return _excludedUriHashCache.Remove(uriHash);
    }

    /// <inheritdoc />
    public bool IsExcludedOrScheduled(long uriHash)
    {
        return _scheduledUriHashCache.Contains(uriHash) || _excludedUriHashCache.Contains(uriHash);
    }

    /// <inheritdoc />
    public bool IsExcludedOrScheduled(PageToCrawl page)
    {
        return IsExcludedOrScheduled(page.UriHash);
    }

    /// <inheritdoc />
    public bool IsScheduled(long uriHash)
    {
        return _scheduledUriHashCache.Contains(uriHash);
    }

    public bool AddAsScheduledAndCrawled(PageToCrawl page)
    {
        return AddAsScheduledAndCrawled(page, out _);
    }

    public bool AddAsScheduledAndCrawled(PageToCrawl page, out bool alreadyRecorded)
    {
        // Returns false with alreadyRecorded true only for a hash already in the cache. A page
        // refused by the HTML limit returns false with alreadyRecorded false, yet its hash stays
        // cached and the scheduled counters have already been incremented.
        alreadyRecorded = !AddAsScheduledAndCrawled(page.UriHash, page.IsInternal);
        if (alreadyRecorded)
            return false;

        if (!TryIncrementHtmlPageScheduled(page))
            return false;

        IncrementHtmlPageCrawled(page);
        
        return true;
    }

    /// <summary>
    /// Records the hash and bumps the scheduled counters without queueing anything; a duplicate
    /// hash returns false.
    /// </summary>
    public bool AddAsScheduledAndCrawled(long uriHash, bool isInternal)
    {
        if (!_scheduledUriHashCache.Add(uriHash))
            return false;

        _pageSchedulerProgress.IncrementScheduled();
        _pageSchedulerStageProgress.IncrementScheduled();

        return true;
    }

    /// <summary>
    /// Applies the same per-page steps as the single-page overload.
    /// </summary>
    public void AddAsScheduledAndCrawled(IEnumerable<PageToCrawl> pages)
    {
        int count = 0;
        foreach (var page in pages)
        {
            if (AddAsScheduledAndCrawled(page.UriHash, page.IsInternal))
            {
                if (TryIncrementHtmlPageScheduled(page))
                {
                    IncrementHtmlPageCrawled(page);
                    count++;
                }
            }
        }
    }

    public void AddAsScheduled(PageToCrawl page)
    {
        // Goes through AddToDataSource, so duplicate, blocked or over-limit pages are dropped
        // without any signal to the caller.
        SchedulePageToCrawl(page);
    }

    public void AddAsScheduled(IEnumerable<PageToCrawl> pages)
    {
        int count = 0;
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

    private void AddToDataSource(PageToCrawl pageToCrawl)
    {
        // The hash is recorded first, so a page then refused for a blocked host or the HTML limit
        // still counts as scheduled and is not offered again.
        if (!_scheduledUriHashCache.Add(pageToCrawl))
            return;

        if (!pageToCrawl.IsInternal)
        {
            // Only external pages are checked, and without a repository no page is checked.
            if (_blockedExternalHostErrorRepository?.IsBlocked(pageToCrawl.UriHostHash) == true)
                return;
        }

        // The limit is checked before the counters move, so refused pages do not inflate the
        // scheduled totals.
        if (!TryIncrementHtmlPageScheduled(pageToCrawl))
            return;

        _pageSchedulerProgress.IncrementScheduled();
        _pageSchedulerStageProgress.IncrementScheduled();

        lock (_pagesToInsert)
            _pagesToInsert.Add(pageToCrawl);
        // Incremented only after the page is in the buffer, so a positive count always has a page
        // behind it.
        Interlocked.Increment(ref _urlsRemaining);
    }

    /// <inheritdoc />
    /// <summary>
    /// Takes paged results from the db and adds them to in memory queue until empty
    ///
    /// When empty, gets new page results from db
    /// </summary>
    public virtual PageToCrawl? GetPageToCrawl(int startCrawlDepth = 0)
    {
        // A cancelled scheduler returns null without waiting on the semaphore.
        if (IsCancelled)
            return null;

        try
        {
            _fetchingPageToCrawlSemaphore.Wait();

            // Refills only when the queue is empty; SaveScheduledAndFetch returns the batch's
            // first page directly and queues the rest.
            if (!PagesToCrawl.TryDequeue(out PageToCrawl? pageToCrawl))
                pageToCrawl = SaveScheduledAndFetch(startCrawlDepth);

            if (pageToCrawl != null)
            {
                // Only a returned page is counted off.
                Interlocked.Decrement(ref _urlsRemaining);
            }

            return pageToCrawl;
        }
        catch (Exception ex)
        {
            // Any exception is logged, subject to throttling, and null is returned, so callers see
            // the same result as an empty frontier.
            LogGetPageFailed(ex);
        }
        finally
        {
            _fetchingPageToCrawlSemaphore.Release();
        }

        return null;
    }

    private void LogGetPageFailed(Exception exception)
    {
        // Repeats of the same template and exception are suppressed here and only counted.
        if (!_repeatedEvents.ShouldLog(_logger, GetPageFailedTemplate, exception))
            return;

        _logger.Error(exception, GetPageFailedTemplate);
    }

    private PageToCrawl? SaveScheduledAndFetch(int maximumDepth = 0)
    {
        PageToCrawl? pageToCrawl = null;

        using (_fetchPagesToCrawlLocker.EnterScope())
        {
            // By the time we were waiting to get the lock and check, other processes might have already executed the below, checking again
            if (!PagesToCrawl.IsEmpty)
                return null;

            // Buffered pages are written first, so they can be selected by this fetch and are
            // included in its counts.
            SaveQueuedPagesToDatabase();

            var pagesToCrawl = FetchNextBatchOfSchedulerPages(maximumDepth);
            // Keeps the unfiltered list, so pages from blocked hosts are also deleted from
            // PageToCrawl and copied to the backup.
            var pagesToCrawlFromDb = pagesToCrawl.Pages;

            if (_blockedExternalHostErrorRepository != null && pagesToCrawl.Pages.Count > 0)
            {
                // Internal pages that are not subdomains always pass; any other page is dropped
                // when its host is blocked.
                pagesToCrawl.Pages = pagesToCrawl.Pages.Where(p => (p.IsInternal && !p.IsSubDomain) || !_blockedExternalHostErrorRepository.IsBlocked(p.UriHostHash)).ToList();
            }

            // When filtering leaves nothing, no delete or backup runs and null is returned.
            if (pagesToCrawl.Pages.Count > 0)
            {
                // For example, a batch of 250 returns 1 page here and enqueues the other 249.
                pageToCrawl = pagesToCrawl.Pages[0];

                for (int i = 1; i < pagesToCrawl.Pages.Count; i++)
                {
                    PageToCrawl page = pagesToCrawl.Pages[i];
                    PagesToCrawl.Enqueue(page);
                }

                // delete from the PageToCrawl from the audit DB
                DatabaseSession.ExecuteCommand(new DeletePagesToCrawlCommand(pagesToCrawlFromDb));

                // Delete from the backup, in case it has been added back in there, 
                // as the foreign key constraints may have been relaxed during an insert
                if (!RetainDispatchEvidenceUntilCommitted)
                    DatabaseSession.ExecuteCommand(new DeletePageToCrawlQueueCommand());

                // Backup the pages
                DatabaseSession.ExecuteCommand(new InsertPageToCrawlQueueCommand(pagesToCrawlFromDb, _repeatedEvents));
            }
        }

        return pageToCrawl;
    }

    private PagesToCrawl FetchNextBatchOfSchedulerPages(int startCrawlDepth)
    {
        // fetch a new batch of pages from the database based on original behaviour.
        var pagesToCrawl = DatabaseSession.Query(new FetchPagesToCrawlQuery(startCrawlDepth, _firstInFirstOut, 0));

        // The database count still includes this batch, because its rows are deleted only
        // afterwards; each handed-out page then counts it down.
        Interlocked.Exchange(ref _urlsRemaining, pagesToCrawl.Remaining);

        // Raises _urlsCrawled to the UrlResource row count when that exceeds the progress crawled
        // total; it is never lowered here.
        if (pagesToCrawl.Crawled > 0 && TotalUrlsCrawled < pagesToCrawl.Crawled)
        {
            Interlocked.Exchange(ref _urlsCrawled, pagesToCrawl.Crawled);
        }

        return pagesToCrawl;
    }
    
    /// <summary>
    /// Records the hash and takes an HTML slot without queueing the page or bumping the scheduled
    /// counters. A zero hash or a duplicate returns false.
    /// </summary>
    public bool TryRecordDisallowedPage(long uriHash, bool isInternal, UriSource source)
    {
        if (uriHash == 0 || !_scheduledUriHashCache.Add(uriHash))
            return false;

        return TryIncrementHtmlPageScheduled(isInternal, source);
    }
    
    private bool TryIncrementHtmlPageScheduled(PageToCrawl page)
    {
        return TryIncrementHtmlPageScheduled(page.IsInternal, page.Source);
    }
    
    private bool TryIncrementHtmlPageScheduled(bool isInternal, UriSource source)
    {
        // Only limit internal HTML pages
        if (!isInternal || !source.IsHtmlSource())
            return true;
        
        using var _ = _maximumPagesToCrawlLimitQueueReachedLock.EnterScope();
        
        if (_maxHtmlPagesQueueLimitBeenReached)
            return false;
        
        // We've reached the limit, don't add anymore (by definition, nothing should have been saved to the scheduler, or come out the end)
        if (TotalHtmlPagesScheduled >= MaxPagesToCrawl)
        {
            // For example, with a maximum of 100, the call that sees 99 increments to 100 and
            // succeeds; the next call sees 100, sets the flag and fails.
            _maxHtmlPagesQueueLimitBeenReached = true;
            _logger.Information("Maximum queue limit reached. Total HTML Pages Scheduled: {TotalHtmlPagesScheduled}, Max: {MaxPagesToCrawl}",
                TotalHtmlPagesScheduled, MaxPagesToCrawl);
            return false;
        }
        
        _pageSchedulerProgress.IncrementHtmlPagesScheduled();
        return true;
    }
    
    // Counts a PageToCrawl as crawled in dispatch progress
    private void IncrementHtmlPageCrawled(PageToCrawl page)
    {
        // Mirrors the scheduling limit, so only internal HTML pages move the HTML crawled counter.
        if (page.IsInternal && page.Source.IsHtmlSource())
            _pageSchedulerProgress.IncrementHtmlPagesCrawled();
    }

    /// <summary>
    /// Saves all pages in the dispatch queue to the AuditPackage
    /// </summary>
    private void SaveQueuedPagesToDatabase()
    {
        // Copy and clear the collection in a thread-safe manner
        PageToCrawl[] toInsert;
        // Same lock as in AddToDataSource, so the snapshot and the clear act as one step.
        lock (_pagesToInsert)
        {
            if (_pagesToInsert.IsEmpty)
                return;

            toInsert = _pagesToInsert.ToArray();
            _pagesToInsert.Clear();
        }

        if (toInsert.Length == 0)
            return;

        foreach (var pageToCrawl in toInsert)
        {
            pageToCrawl.FillUrlsAndUriHashes();
        }

        DatabaseSession.ExecuteCommand(new InsertPageToCrawlCommand(toInsert, _logger, _repeatedEvents));

        // Called after each bulk insert of buffered pages.
        DatabaseSession.ExecutePassiveWalCheckPoint();
    }

    /// <inheritdoc />
    public void SaveScheduledUrls()
    {
        _logger.Information("Starting to save scheduled URLs");

        // The buffer is written first; then pages taken from the database but not yet handed out
        // go back in, so none are lost.
        SaveQueuedPagesToDatabase();

        if (PagesToCrawl.IsEmpty)
            return;

        PageToCrawl[] pageToCrawls = PagesToCrawl.ToArray();

        _logger.Information("Saving {Count} pages from queue to database", pageToCrawls.Length);

        DatabaseSession.ExecuteCommand(new InsertPageToCrawlCommand(pageToCrawls, _logger, _repeatedEvents));

        PagesToCrawl.Clear();
        // Swaps in a fresh queue through the private setter after clearing the old one.
        PagesToCrawl = new ConcurrentQueue<PageToCrawl>();

        _logger.Information("Successfully saved all scheduled URLs");
    }

    /// <inheritdoc />
    public void Clear()
    {
        _logger.Information("Clearing and disposing all scheduler resources");

        // After this, Wait in GetPageToCrawl throws on the disposed semaphore, and its catch logs
        // and returns null.
        _fetchingPageToCrawlSemaphore?.Dispose();
        _scheduledUriHashCache?.Dispose();
        _excludedUriHashCache?.Dispose();
        _pagesToInsert?.Clear();
        PagesToCrawl?.Clear();
        _urlsRemaining = 0;
        _urlsCrawled = 0;

        // Suppressed log counts are written out once, at teardown.
        _repeatedEvents.LogSuppressedCounts();

        _logger.Information("Successfully cleared all scheduler resources");
    }
}
