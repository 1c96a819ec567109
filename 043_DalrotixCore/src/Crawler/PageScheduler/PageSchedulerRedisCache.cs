/*
 * Schedules crawl pages through Redis, with local buffers in front of it. AddAsScheduled removes
 * duplicates through the scheduled-URI hash cache and collects new pages in a bag.
 * InsertPendingPages later writes them in batches: each page goes into a sorted set scored by
 * crawl depth, plus one Redis hash per page. GetPageToCrawl serves pages from a local
 * ConcurrentQueue and refills it with a Lua script that returns queued pages in the current
 * stage's depth range. Pages handed out are kept in a dictionary until IncrementCrawled marks them
 * done, which also queues their page hash keys for batch deletion. Progress counters, including a
 * cap on scheduled internal HTML pages, are refreshed by UpdateMetrics.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Polly;
using Polly.Retry;
using Dalrotix.Core.Caching;
using Dalrotix.Core.Crawler.PageScheduler.Json;
using Dalrotix.Core.Crawler.Queries;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Processing;
using Dalrotix.Core.Redis;
using Dalrotix.Core.Uris;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using StackExchange.Redis;

namespace Dalrotix.Core.Crawler.PageScheduler;

public partial class PageSchedulerRedisCache : IProcessScheduler, IPageScheduler, IDisposable
{
    private readonly Lock _statisticsLock = new();
    /// <summary>
    /// Taken only by FetchPagesFromRedis, so one thread at a time runs the pop script and refills
    /// the local queue.
    /// </summary>
    private readonly Lock _fetchingPagesLock = new();
    /// <summary>
    /// Guards draining the insert bag, and is also held while the local queue and the dequeued
    /// dictionary are written back, so those batches never interleave with AddAsScheduled.
    /// </summary>
    private readonly Lock _insertPagesLock = new();
    /// <summary>
    /// Held while DeleteCrawledPages drains _pagesToDelete, so two flushes cannot split or repeat
    /// the same ids.
    /// </summary>
    private readonly Lock _deletePagesLock = new();
    private readonly Lock _cleanUpLock = new();
    
    // Local cache for queued pages from Redis
    private readonly ConcurrentQueue<PageToCrawl> _pageToCrawlQueue = new();

    // Track pages that we have claimed from Redis, but not yet confirmed crawled by the scheduler.
    private readonly ConcurrentDictionary<long, PageToCrawl> _dequeuedPagesToCrawl = new();

    // Batch operations
    private readonly ConcurrentBag<PageToCrawl> _pagesScheduledToInsert = new();
    /// <summary>
    /// URI hashes recorded by IncrementCrawled; DeleteCrawledPages removes their page keys in one
    /// batch.
    /// </summary>
    private readonly ConcurrentBag<long> _pagesToDelete = new();

    /// <summary>
    /// Makes the read of TotalHtmlPagesScheduled and its increment in TryIncrementHtmlPageScheduled
    /// one step, so concurrent adds cannot both slip under the cap.
    /// </summary>
    private readonly Lock _maximumPagesToCrawlLimitQueueReachedLock = new();

    /// <summary>
    /// Set by TryIncrementHtmlPageScheduled the first time the HTML cap is hit; after that, every
    /// internal HTML page is refused without rechecking the count.
    /// </summary>
    private bool _maxHtmlPagesQueueLimitBeenReached;
    private bool _maxHtmlPagesCrawledLimitReached;

    private readonly Serilog.ILogger _logger;
    private readonly PageSchedulerRedisCacheOptions _options;
    private readonly IExcludedUriHashCache _excludedUriHashCache;
    private readonly IScheduledUriHashCache _scheduledUriHashCache;
    
    private readonly PageSchedulerLogger _pageSchedulerLogger;
    /// <summary>
    /// Counts for the whole crawl (crawled, scheduled, HTML crawled and scheduled);
    /// TotalUrlsCrawled and the HTML properties read from here.
    /// </summary>
    private PageSchedulerProgress _pageSchedulerProgress;
    /// <summary>
    /// Counts for the current stage only; its Remaining value is reset from Redis by
    /// UpdateRemainingUrlsForScheduleStaging.
    /// </summary>
    private PageSchedulerStageProgress _pageSchedulerStageProgress;

    private IConnectionMultiplexer _redis;
    private IDatabase _database;
    private RetryPolicy _retryPolicy;
    private readonly long _websiteAuditCrawlId;

    // Current local scheduler stage instance tracking
    private SchedulerCrawlStage? _currentSchedulerCrawlStage;
    /// <summary>
    /// Builds the "page:{prefix}:" argument given to the pop and remaining-count scripts, so they
    /// only see keys of the current stage.
    /// </summary>
    private string _currentStageKeyPrefix;

    private volatile bool _isDisposed;

    /// <summary>
    /// Both timestamps start ten minutes in the past (see the constructor).
    /// </summary>
    private DateTime _lastStatisticsUpdate;
    private DateTime _lastCountUpdate;
    private volatile int _urlsCrawled;
    private volatile int _urlsRemaining;
    private volatile int _totalUrls;
    private volatile int _currentStatisticsId;
    private int totalInserted;

    // Lua scripts
    private static string PopPagesScript;
    private static string RemainingPageCountScript;
    private static string? CountHtmlPagesScript;

    /// <summary>
    /// Callback the scheduler can assign to get notified of progress when populating initial queue
    /// </summary>
    public Action<int, int> LoadingScheduledUrls { get; set; }
    public Action<int> ScheduledUrlsLoaded { get; set; }
    public Action LoadedScheduledUrls { get; set; }

    // IProcessScheduler properties
    public int TotalUrls
    {
        // Derived each time: 120 crawled overall plus 30 remaining in the stage reads as 150.
        get => _pageSchedulerProgress.TotalCrawled + _pageSchedulerStageProgress.Remaining;
        set => Interlocked.Exchange(ref _totalUrls, value);
    }

    public int TotalUrlsCrawled => _pageSchedulerProgress.TotalCrawled;
    public int UrlsRemaining => _pageSchedulerStageProgress.Remaining;
    public int TotalHtmlPagesCrawled => _pageSchedulerProgress.TotalHtmlPagesCrawled;
    public int TotalHtmlPagesScheduled => _pageSchedulerProgress.TotalHtmlPagesScheduled;
    public PageSchedulerCacheType SchedulerCacheType => PageSchedulerCacheType.Redis;
    public bool IsRunning { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsFinished { get; set; }

    /// <summary>
    /// The order of setup matters. RedisDatabase sets _database and _retryPolicy, which every later
    /// step uses. The stage must be set before progress is loaded, and the two URI hash caches are
    /// built last on the same database. Any failure is logged and rethrown, so no half-built
    /// instance is returned.
    /// </summary>
    public PageSchedulerRedisCache(Serilog.ILogger logger, PageSchedulerRedisCacheOptions options)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _websiteAuditCrawlId = options.WebsiteAuditCrawlId;
        // Set before initialization, so the scheduler counts as running as soon as construction
        // succeeds.
        IsRunning = true;

        _pageSchedulerLogger = new PageSchedulerLogger();
        _pageSchedulerStageProgress = new PageSchedulerStageProgress();
        _pageSchedulerProgress = new PageSchedulerProgress();

        // Backdating by ten minutes means any refresh interval shorter than that, measured from
        // these fields, has already passed on the first call.
        var timeNow = DateTime.UtcNow.Subtract(TimeSpan.FromMinutes(10));
        _lastStatisticsUpdate = timeNow;
        _lastCountUpdate = timeNow;

        try
        {
            RedisDatabase();
            ResetSchedulerCrawlStage(options.InitialSchedulerCrawlStage);
            InitializeProgress();
            InitializeStageProgress();
            InitializeStatistics();
            _excludedUriHashCache = InitExcludedUriHashCache();
            _scheduledUriHashCache = InitScheduledUriHashCache();
        }
        catch (Exception e)
        {
            _logger.Error(e, "[PageSchedulerRedisCache] [PageSchedulerRedisCache.ctor] Failed to initialize Redis page scheduler");
            throw;
        }
    }

    /// <summary>
    /// Blocks until the server at Host:Port reports ready, waiting up to two minutes. It then takes
    /// the shared database from StaticServiceProvider instead of opening its own connection, so
    /// Host and Port are used only for the readiness check and the logs.
    /// </summary>
    private void RedisDatabase()
    {
        try
        {
            // Check if Redis is accessible with custom timeout and wait for ready state
            _logger.Information(
                "[PageSchedulerRedisCache.RedisDatabase] Checking if Redis is online and ready at {Host}:{Port}...",
                _options.Host, _options.Port);

            var redisChecker = new RedisOnlineChecker(
                _logger,
                _options.Host,
                _options.Port,
                _options.Password,
                _options.ConnectTimeout,
                30,
                TimeSpan.FromSeconds(2));

            // Run the async method synchronously
            var timeToWaitMins = TimeSpan.FromMinutes(2);
            // Wait blocks the constructor thread, and a faulted check surfaces as an
            // AggregateException that the catch below logs and rethrows.
            var checkTask = Task.Run(() => redisChecker.IsOnlineAndReady(timeToWaitMins));
            checkTask.Wait();

            // A false result (not ready in time) becomes an exception, so the constructor fails
            // instead of running without Redis.
            if (!checkTask.Result)
            {
                throw new InvalidOperationException(
                    $"Redis at {_options.Host}:{_options.Port} is not ready after waiting. " +
                    $"It may still be loading data.");
            }

            // Get the shared Redis database from StaticServiceProvider
            _database = StaticServiceProvider.Common.RedisDatabase;
            _redis = _database.Multiplexer;

            // Every later Redis call in this class goes through this policy, with ConnectRetry as
            // its setting.
            _retryPolicy =
                RedisUtilities.GetRetryPolicy(_options.ConnectRetry, "Page Scheduler", _logger);

            _logger.Information(
                "[PageSchedulerRedisCache.CreateAsync] Successfully connected to Redis at {Host}:{Port} for PageScheduler {WebsiteAuditCrawlId}",
                _options.Host, _options.Port, _websiteAuditCrawlId);
        }
        catch (Exception e)
        {
            _logger.Fatal(e, "[PageSchedulerRedisCache] Error initializing Redis database");
            throw;
        }
    }

    /// <summary>
    /// Excluded hashes are stored under the crawl id on the shared database, with TTL and
    /// count-refresh settings taken from the scheduler options.
    /// </summary>
    private IExcludedUriHashCache InitExcludedUriHashCache()
    {
        return new ExcludedUriHashRedisCache(_logger, _database,
            _websiteAuditCrawlId,
            _options.LogTimeTaken,
            _options.CountCacheRefreshIntervalSeconds,
            _options.DataExpirationDays,
            _options.ExtendTtlOnAccess,
            _options.TtlRefreshIntervalHours);
    }

    /// <summary>
    /// Copies connection settings into the cache's own options object, but the cache is also handed
    /// the shared _database; the local-cache size and enable flag come from the scheduler options.
    /// </summary>
    private IScheduledUriHashCache InitScheduledUriHashCache()
    {
        var options = new ScheduledUriHashRedisCacheOptions
        {
            Host = _options.Host,
            Port = _options.Port,
            Password = _options.Password,
            Database = _options.Database,
            ConnectTimeout = _options.ConnectTimeout,
            SyncTimeout = _options.SyncTimeout,
            AbortOnConnectFail = _options.AbortOnConnectFail,
            ConnectRetry = _options.ConnectRetry,
            KeepAlive = _options.KeepAlive,
            AllowAdmin = _options.AllowAdmin,
            LogTimeTaken = _options.LogTimeTaken,
            EnableLocalCache = _options.EnableScheduledUriLocalCache,
            LocalCacheSize = _options.ScheduledUriLocalCacheSize,
            CountCacheRefreshIntervalSeconds = _options.CountCacheRefreshIntervalSeconds
        };

        return new ScheduledUriHashRedisCache(_logger, _database, options, _websiteAuditCrawlId);
    }

    /// <summary>
    /// Returns false when disposed, cancelled or stopped. It answers from the cached remaining
    /// count first, and only runs the Redis count script when that count is zero. UpdateMetrics
    /// runs before the cancel check, so progress is saved even when the answer is false.
    /// </summary>
    public bool HasQueuedPages()
    {
        if (IsClosedOrDispose()) return false;

        UpdateMetrics();

        if (IsCancelled)
            return false;

        if (!IsRunning)
            return false;

        if (UrlsRemaining > 0)
            return true;
        
        // Check again after updating metrics (to update UrlsRemaining)
        UpdateMetrics();
        // Recounts from Redis plus the local queue, because the cached Remaining value can lag
        // behind pages that were inserted since.
        UpdateRemainingUrlsForScheduleStaging();

        // We are not cancelled! (There could be more URLs to crawl in Redis)
        return UrlsRemaining > 0;
    }

    /// <summary>
    /// Serves from the local queue when it can. Otherwise it flushes pending inserts and deletes,
    /// refills from Redis and tries once more. A null result only means nothing is available right
    /// now; HasQueuedPages decides whether the crawl is finished.
    /// </summary>
    public PageToCrawl? GetPageToCrawl(int startCrawlDepth = 0)
    {
        if (!IsRunning)
        {
            UpdateMetrics();
            return null;
        }
        
        // With 26 or more pending, the flush happens even while the local queue still has pages.
        // With 25 or fewer, pages wait until the queue runs dry.
        if (_pagesScheduledToInsert.Count > 25)
        {
            // Insert pending pages if there is more than 25 pending
            InsertPendingPages();

            DeleteCrawledPages();
        }

        // Try to get queued page queue first - if so, get out of there fast!
        {
            if (GetPageToCrawlFromQueue(out PageToCrawl page) && page != null)
                return page;
        }
        
        // Flushing before the fetch puts just-scheduled pages into the sorted set, so the pop
        // script can return them when the local queue is empty.
        InsertPendingPages();

        DeleteCrawledPages();
        // Fetch pages from Redis if local queue is empty
        FetchPagesFromRedis();
        
        {
            // Check again
            if (GetPageToCrawlFromQueue(out PageToCrawl page) && page != null)
                return page;
        }
        
        UpdateMetrics();
        return null;
    }

    /// <summary>
    /// IsEmpty is only a cheap shortcut; TryDequeue decides. Each page it returns is stamped and
    /// recorded in the dequeued dictionary before the caller sees it.
    /// </summary>
    private bool GetPageToCrawlFromQueue(out PageToCrawl populatedPageToCrawl)
    {
        if (!_pageToCrawlQueue.IsEmpty && _pageToCrawlQueue.TryDequeue(out PageToCrawl page))
        {
            UpdateMetrics();
            UpdateRemainingUrlsForScheduleStaging();
            populatedPageToCrawl = PopulatePageToCrawlProperties(page);

            return true;
        }

        populatedPageToCrawl = null;
        return false;
    }

    private void UpdateMetrics()
    {
        UpdateStatistics(false);
        UpsertProgress();
        UpsertStageProgress();
    }

    /// <summary>
    /// Remaining is the script's count for the stage depth range plus pages already pulled into the
    /// local queue. For example, 40 in Redis and 10 local gives 50. With no current stage, .Value
    /// throws, and the catch only logs it.
    /// </summary>
    private void UpdateRemainingUrlsForScheduleStaging()
    {
        if (IsClosedOrDispose())
        {
            _logger.Information(
                "[PageSchedulerRedisCache.UpdateRemainingUrlsForScheduleStaging] Skipping Redis fetch pages - Redis connection is not available");
            return;
        }

        try
        {
            var queueKey = GetQueueKey();
            var stage = _currentSchedulerCrawlStage!.Value;
            var stagePrefix = _currentStageKeyPrefix;

            var (minDepth, maxDepth) = SchedulerCrawlStageHelper.SchedulerCrawlStageDepthRange(stage);
            var pageKeyPrefix = $"page:{stagePrefix}:";

            var result = (RedisResult[])_retryPolicy.Execute(() =>
                _database.ScriptEvaluate(RemainingPageCountScript,
                    new RedisKey[] { queueKey },
                    new RedisValue[] { minDepth, maxDepth, pageKeyPrefix }));

            // Result should be an array of remaining count - total remaining count in batch (single value)
            if (result == null || result.Length == 0) return;

            var totalRemainingCount = (int)result[0];
            totalRemainingCount += _pageToCrawlQueue.Count;
            _pageSchedulerStageProgress.SetRemaining(totalRemainingCount);
        }
        catch (Exception e)
        {
            _logger.Error(e,
                "[PageSchedulerRedisCache] Failed to fetch pages from Redis");
        }
    }

    /// <summary>
    /// Seeds the HTML counters only while they are still zero, for example on resume: the crawled
    /// count comes from the database query, the scheduled count from Redis, capped at
    /// MaxPagesToCrawl. If nothing at all has been crawled or scheduled yet, it returns before any
    /// work.
    /// </summary>
    private void UpdateCrawledAndScheduledHtmlPages()
    {
        // - count html pages only, both crawled and remaining (otherwise value gets to be wrong)
        if (_pageSchedulerProgress.TotalCrawled == 0 && _pageSchedulerProgress.TotalScheduled == 0) return;

        int totalCrawledHtmlPagesCount = 0;
        int totalRemainingHtmlPages = 0;

        if (_pageSchedulerProgress.TotalHtmlPagesCrawled == 0)
        {
            totalCrawledHtmlPagesCount = _options.ProcessDatabaseSession?.Query(new CountCrawledHtmlPagesQuery()) ?? 0;
        }

        if (_pageSchedulerProgress.TotalHtmlPagesScheduled == 0)
        {
            totalRemainingHtmlPages = TotalRemainingHtmlPages();
            
            // The queried crawled count is applied only inside the branch that also seeds the
            // scheduled count.
            if (totalCrawledHtmlPagesCount > 0)
                _pageSchedulerProgress.SetHtmlPagesCrawled(totalCrawledHtmlPagesCount);

            if (totalRemainingHtmlPages > -1)
            {
                // Caps the seed value: 700 remaining HTML pages with MaxPagesToCrawl 500 stores
                // 500. A -1 from the count skips the update.
                var totalScheduled = totalRemainingHtmlPages > _options.MaxPagesToCrawl
                    ? _options.MaxPagesToCrawl
                    : totalRemainingHtmlPages;
                _pageSchedulerProgress.SetHtmlPagesScheduled(totalScheduled);
            }
        }

        UpsertProgress();
    }

    /// <summary>
    /// Counts across the whole crawl: the key prefix uses the crawl id, not the stage prefix, and
    /// the depth range is 0 to int.MaxValue. The HTML sources are passed as their integer enum
    /// values joined by commas. Returns -1 when Redis is unavailable or the call fails.
    /// </summary>
    private int TotalRemainingHtmlPages()
    {
        if (IsClosedOrDispose())
        {
            _logger.Information(
                "[PageSchedulerRedisCache.TotalRemainingHtmlPages] Skipping TotalNumberOfRemainingHtmlPages - Redis connection is not available");
            return -1;
        }

        try
        {
            var htmlSources = UriSourceExtensions.HtmlSources();
            var htmlSourceIds = string.Join(",", htmlSources.Select(s => ((int)s).ToString()));
            var pageKeyPrefix = $"page:{_websiteAuditCrawlId}:";

            var minDepth = 0;
            var maxDepth = Int32.MaxValue;

            return (int)_retryPolicy.Execute(() =>
                _database.ScriptEvaluate(CountHtmlPagesScript,
                    values: new RedisValue[] { pageKeyPrefix, minDepth, maxDepth, htmlSourceIds }));
        }
        catch (Exception e)
        {
            _logger.Error(e, "[PageSchedulerRedisCache] Failed to get total number of remaining HTML pages from Redis");
        }

        return -1;
    }

    /// <summary>
    /// Refills the local queue from Redis while holding _fetchingPagesLock. Progress is
    /// force-updated after the lock is released. Errors are logged, and the queue then stays empty.
    /// </summary>
    private void FetchPagesFromRedis()
    {
        if (IsClosedOrDispose())
        {
            _logger.Information(
                "[PageSchedulerRedisCache.FetchPagesFromRedis] Skipping Redis fetch pages - Redis connection is not available");
            return;
        }

        if (!IsRunning)
        {
            _logger.Information(
                "[PageSchedulerRedisCache.FetchPagesFromRedis] Skipping Redis fetch pages - scheduler not running");
            return;
        }

        try
        {
            var stopwatch = _options.LogTimeTaken ? Stopwatch.StartNew() : null;

            using (_fetchingPagesLock.EnterScope())
            {
                // A second check inside the lock: a thread that waited while another one refilled
                // the queue returns without popping more pages.
                if (!_pageToCrawlQueue.IsEmpty) return;

                // Clear dequeued pages on new fetch
                _dequeuedPagesToCrawl.Clear();

                var queueKey = GetQueueKey();

                // Use Lua script to atomically fetch, load data, and delete pages
                var stage = _currentSchedulerCrawlStage!.Value;
                var stagePrefix = _currentStageKeyPrefix;

                var (minDepth, maxDepth) = SchedulerCrawlStageHelper.SchedulerCrawlStageDepthRange(stage);
                var pageKeyPrefix = $"page:{stagePrefix}:";

                var result = (RedisResult[]) _retryPolicy.Execute(() =>
                    _database.ScriptEvaluate(PopPagesScript,
                        new RedisKey[] { queueKey },
                        new RedisValue[] { minDepth, maxDepth, pageKeyPrefix }));

                // Result should be an array of [id, [field1, value1, field2, value2, ...], id2, [...], ...]
                if (result == null || result.Length == 0) return;

                var count = 0;

                // Process results in pairs (id, page_data)
                for (var i = 0; i < result.Length; i += 2)
                {
                    // Replies alternate id and flat field list, so i steps by 2. An entry whose
                    // field list is null is logged and skipped.
                    var uriHash = (long)result[i];
                    var pageData = (RedisResult[])result[i + 1];

                    if (pageData == null)
                    {
                        _logger.Warning(
                            "[PageSchedulerRedisCache.FetchPagesFromRedis] Failed to deserialize fields from Redis: {Id}", uriHash);
                        continue;
                    }

                    // Convert flat array to HashEntry array (same as PageToHashEntriesJson output)
                    var hashEntries = new HashEntry[pageData.Length / 2];
                    // Turns the flat list into pairs: a 6-element list becomes 3 HashEntry values,
                    // field at j and value at j+1.
                    for (int j = 0, h = 0; j < pageData.Length; j += 2, h++)
                    {
                        hashEntries[h] = new HashEntry((string)pageData[j], (string)pageData[j + 1]);
                    }

                    // Deserialize and add to local queue
                    var page = DeserializePageToCrawl(hashEntries, uriHash);
                    // A page that fails to deserialize is logged and left out of the local queue;
                    // only successful pages add to the count.
                    if (page != null)
                    {
                        count++;
                        _pageToCrawlQueue.Enqueue(page);
                    }
                    else
                    {
                        _logger.Warning(
                            "[PageSchedulerRedisCache.FetchPagesFromRedis] Failed to deserialize page from Redis: {Id}", uriHash);
                    }
                }

                if (_options.LogTimeTaken && stopwatch != null)
                {
                    stopwatch.Stop();
                    _logger.Warning(
                        "[PageSchedulerRedisCache.PopPagesAsync] Fetched {Count} pages from Redis in {ElapsedMs}ms", count, stopwatch.ElapsedMilliseconds);
                }
            }

            ForceUpdateAllStatisticsAndProgress();
        }
        catch (Exception e)
        {
            _logger.Error(e,
                "[PageSchedulerRedisCache] Failed to fetch pages from Redis");
        }
    }

    /// <summary>
    /// Stamps CrawlStart with local time and fills the URI fields before tracking. TryAdd keeps the
    /// first entry if the same hash is already tracked.
    /// </summary>
    private PageToCrawl PopulatePageToCrawlProperties(PageToCrawl page)
    {
        page.CrawlStart = DateTime.Now;
        page.FillUrisAndUriHashes();
        _dequeuedPagesToCrawl.TryAdd(page.UriHash, page);
        return page;
    }

    #region IProcessScheduler Methods

    public void AddAsScheduled(IEnumerable<PageToCrawl> pages)
    {
        foreach (var page in pages)
        {
            AddAsScheduled(page);
        }
    }

    /// <summary>
    /// The scheduled cache is updated before the HTML cap is checked. A page refused by the cap is
    /// still marked scheduled, so it is neither counted nor inserted, and it will not be offered
    /// again.
    /// </summary>
    public void AddAsScheduled(PageToCrawl page)
    {
        // This will add to Redis
        if (!_scheduledUriHashCache.Add(page.UriHash))
            return;

        // If page is an HTML page, see if we can schedule it based on the max number of HTML pages to crawl
        if (!TryIncrementHtmlPageScheduled(page))
            return; // No incrementing Scheduled page count, nor adding to insert queue, if we're not going to schedule

        IncrementScheduled(page.IsInternal);

        // While InsertPendingPages holds this lock during its Redis batch, new adds wait here.
        using (_insertPagesLock.EnterScope())
        {
            _pagesScheduledToInsert.Add(page);
        }
    }

    /// <summary>
    /// For pages already crawled: it marks the page scheduled, applies the HTML cap, counts it as
    /// crawled and stores it under the crawled key, without adding it to the insert queue. When the
    /// cap refuses, it returns false even though the scheduled count was already raised.
    /// </summary>
    public bool AddAsScheduledAndCrawled(PageToCrawl page)
    {
        if (AddAsScheduledAndCrawled(page.UriHash, page.IsInternal))
        {
            // No-op if we are not going to schedule the page
            if (!TryIncrementHtmlPageScheduled(page))
                return false;

            IncrementHtmlPageCrawled(page); // Internal only
            StoreCrawledPage(page);

            return true;
        }

        return false;
    }

    // Adds a page as crawled, if it's not previously crawled
    // This is used during resume (populating scheduled with remaining crawled pages)
    // We do not add these to the new pages insert queue

    public bool AddAsScheduledAndCrawled(long uriHash, bool isInternal)
    {
        // This will add to both Redis and in-memory cache
        if (!_scheduledUriHashCache.Add(uriHash))
        {
            return false;
        }

        // We are adding a crawled URL, so we need to increment the scheduled count
        IncrementScheduled(isInternal);

        return true;
    }

    /// <summary>
    /// Same steps as the single-page overload, one page at a time; pages refused by the cap are
    /// skipped and nothing is returned.
    /// </summary>
    public void AddAsScheduledAndCrawled(IEnumerable<PageToCrawl> pages)
    {
        foreach (PageToCrawl page in pages)
        {
            if (AddAsScheduledAndCrawled(page.UriHash, page.IsInternal))
            {
                if (!TryIncrementHtmlPageScheduled(page)) continue;

                IncrementHtmlPageCrawled(page);
                StoreCrawledPage(page);
            }
        }
    }

    /// <summary>
    /// Double-checked emptiness avoids taking the lock when nothing is pending. Pages drained from
    /// the bag are not put back if InsertPages fails; InsertPages logs its own errors.
    /// </summary>
    private void InsertPendingPages()
    {
        try
        {
            if (_pagesScheduledToInsert.IsEmpty) return;


            // Use lock for atomic batch access to queue
            using (_insertPagesLock.EnterScope())
            {
                if (_pagesScheduledToInsert.IsEmpty) return;

                var batch = new List<PageToCrawl>(_pagesScheduledToInsert.Count);
                while (_pagesScheduledToInsert.TryTake(out var p))
                {
                    if (p != null) batch.Add(p);
                }

                if (batch.Count == 0) return;

                // A running total of pages handed to InsertPages from the bag.
                totalInserted += batch.Count;
                InsertPages(batch);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "[PageSchedulerRedisCache.InsertPendingPages] Failed to insert pending pages to Redis");
        }
    }

    /// <summary>
    /// Writes every page still in the local queue back to Redis. In the finally block, each page is
    /// returned to PageToCrawlPool, even if insertion threw, so none of them may be used
    /// afterwards.
    /// </summary>
    private void RequeuePendingPages()
    {
        try
        {
            if (_pageToCrawlQueue.IsEmpty) return;


            // Use lock for atomic batch access to queue
            using (_insertPagesLock.EnterScope())
            {
                if (_pageToCrawlQueue.IsEmpty) return;

                var batch = new List<PageToCrawl>(_pageToCrawlQueue.Count);
                try
                {
                    while (_pageToCrawlQueue.TryDequeue(out var p))
                    {
                        if (p != null) batch.Add(p);
                    }

                    if (batch.Count == 0) return;

                    InsertPages(batch);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "[PageSchedulerRedisCache.RequeuePendingPagesOnDispose] Failed to requeue pending pages to Redis");
                }
                finally
                {
                    // Return all PageToCrawl objects to pool after serialization is complete
                    foreach (var page in batch)
                        ObjectPoolRegistry.PageToCrawlPool.Return(page);
                    batch.Clear();
                }
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "[PageSchedulerRedisCache.RequeuePendingPagesOnDispose] Failed to requeue pending pages to Redis");
        }
    }

    /// <summary>
    /// Writes back pages handed out but not yet confirmed crawled, then returns them to the pool.
    /// The outer finally clears the dictionary whatever the outcome, so nothing is requeued twice.
    /// </summary>
    private void RequeueDequeuedPagesToCrawl()
    {
        try
        {
            if (_dequeuedPagesToCrawl.IsEmpty) return;


            // Use lock for atomic batch access to dictionary
            using (_insertPagesLock.EnterScope())
            {
                if (_dequeuedPagesToCrawl.IsEmpty) return;

                var batch = new List<PageToCrawl>(_dequeuedPagesToCrawl.Count);
                try
                {
                    // Reads the values without removing them; removal happens only in the outer
                    // finally.
                    foreach (var key in _dequeuedPagesToCrawl.Keys)
                    {
                        if (_dequeuedPagesToCrawl.TryGetValue(key, out var p) && p != null)
                            batch.Add(p);
                    }

                    if (batch.Count == 0) return;

                    InsertPages(batch);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "[PageSchedulerRedisCache.RequeueDequeuedPagesToCrawl] Failed to requeue dequeued pages to Redis");
                }
                finally
                {
                    // Return all PageToCrawl objects to pool after serialization is complete
                    foreach (var page in batch)
                        ObjectPoolRegistry.PageToCrawlPool.Return(page);
                    batch.Clear();
                }
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "[PageSchedulerRedisCache.RequeueDequeuedPagesToCrawl] Failed to requeue pending pages to Redis");
        }
        finally
        {
            _dequeuedPagesToCrawl.Clear();
        }
    }

    /// <summary>
    /// Works in two batches. The first adds each hash to the sorted set with When.NotExists, scored
    /// by crawl depth. The second writes the page hash only for pages whose add returned true.
    /// Pages already queued keep their original score and stored data.
    /// </summary>
    private void InsertPages(List<PageToCrawl> pages)
    {
        if (IsClosedOrDispose()) return;

        if (pages.Count == 0) return;

        try
        {
            var queueKey = GetQueueKey();

            // Use batch to check if pages already exist
            var checkBatch = _database.CreateBatch();
            var checkTasks = new List<(PageToCrawl page, Task<bool> task)>();

            foreach (var page in pages)
            {
                if (page == null) continue;

                // Use sorted set to check if page is already scheduled
                var sortedSetTask = checkBatch.SortedSetAddAsync(queueKey, page.UriHash, page.CrawlDepth, When.NotExists);
                checkTasks.Add((page, sortedSetTask));
            }

            _retryPolicy.Execute(() => checkBatch.Execute());
            // Blocks until every add has replied, because the second batch depends on their
            // results.
            Task.WaitAll(checkTasks.Select(t => t.task).ToArray());

            // Use batch operations for better performance
            var setBatch = _database.CreateBatch();
            var hashSetCount = 0;

            // If sorted set add succeeded, page is new and can be safely cached
            foreach (var checkTask in checkTasks)
            {
                // For example, of 3 pages where 1 is already queued, only the 2 new ones get their
                // hash written.
                if (!checkTask.task.Result) continue;

                hashSetCount++;

                // Use HashSet for structured data storage with JSON serializer (includes SiteUrl)
                var hashEntries = SerializePageToCrawl(checkTask.page);
                if (hashEntries.Length == 0) continue;

                var pageKey = GetPageKey(checkTask.page.UriHash);
                setBatch.HashSetAsync(pageKey, hashEntries);
            }

            if (hashSetCount > 0)
            {
                _retryPolicy.Execute(() => setBatch.Execute());
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "[PageSchedulerRedisCache.InsertPages] Failed to insert pages to Redis");
        }
    }

    /// <summary>
    /// Drains the ids under _deletePagesLock and deletes their page keys in one batch. Only the
    /// keys from GetPageKey are removed here. Ids drained before a failure are not put back.
    /// </summary>
    private void DeleteCrawledPages()
    {
        if (IsClosedOrDispose()) return;

        if (_pagesToDelete.IsEmpty) return;


        try
        {
            // Use lock for atomic batch access to bag, but minimize hold time
            using var _ = _deletePagesLock.EnterScope();

            if (_pagesToDelete.IsEmpty) return;


            var idsToDelete = new List<long>(_pagesToDelete.Count);
            while (_pagesToDelete.TryTake(out var id))
            {
                idsToDelete.Add(id);
            }

            if (idsToDelete.Count == 0) return;

            var batch = _database.CreateBatch();
            var deleteTasks = new List<Task>(idsToDelete.Count);

            foreach (var idToDelete in idsToDelete)
            {
                var pageKey = GetPageKey(idToDelete);
                deleteTasks.Add(batch.KeyDeleteAsync(pageKey));
            }

            _retryPolicy.Execute(() => batch.Execute());
            Task.WhenAll(deleteTasks);
        }
        catch (Exception e)
        {
            _logger.Error(e, "[PageSchedulerRedisCache.DeleteCrawledPages] Failed to delete pending pages from Redis");
        }
    }

    /// <summary>
    /// Writes the serialized page to its crawled key. An empty serialization writes nothing, and
    /// failures are logged with the hash.
    /// </summary>
    private void StoreCrawledPage(PageToCrawl page)
    {
        if (IsClosedOrDispose()) return;

        try
        {
            var pageData = SerializePageToCrawl(page);
            if (pageData.Length == 0) return;
            
            var crawledKey = GetCrawledKey(page.UriHash);
            _retryPolicy.Execute(() => _database.HashSet(crawledKey, pageData));
        }
        catch (Exception e)
        {
            _logger.Error(e, "[PageSchedulerRedisCache.StoreCrawledPage] Failed to store crawled page {UriHash}", page.UriHash);
        }
    }

    /// <summary>
    /// Deletes one page key right away, without batching.
    /// </summary>
    private void DeletePageFromRedis(long uriHash)
    {
        if (IsClosedOrDispose()) return;

        try
        {
            var pageKey = GetPageKey(uriHash);
            _retryPolicy.Execute(() => _database.KeyDelete(pageKey));
        }
        catch (Exception e)
        {
            _logger.Error(e, "[PageSchedulerRedisCache.DeletePageFromRedis] Failed to delete page {UriHash}", uriHash);
        }
    }

    public bool IsExcluded(long uriHash) => _excludedUriHashCache.Contains(uriHash);

    public void Exclude(long uriHash) => _excludedUriHashCache.Add(uriHash);

    public bool RemoveFromExcluded(long uriHash) => _excludedUriHashCache.Remove(uriHash);

    public bool IsScheduled(long uriHash) => _scheduledUriHashCache.Contains(uriHash);

    /// <summary>
    /// Checks if a page is excluded or scheduled (queued) for crawling.
    /// </summary>
    public bool IsExcludedOrScheduled(long uriHash)
    {
        // Both caches are queried every time; the result is true if either contains the hash.
        var isScheduled = _scheduledUriHashCache.Contains(uriHash);
        var isExcluded = _excludedUriHashCache.Contains(uriHash);
        return isScheduled || isExcluded;
    }

    public bool IsExcludedOrScheduled(PageToCrawl page) => IsExcludedOrScheduled(page.UriHash);

    /// <summary>
    /// Time-to-first-byte values are kept in separate internal and external series.
    /// </summary>
    public void AddCrawledTimeToFirstByte(bool isInternal, double timeToFirstByte)
    {
        if (isInternal)
        {
            _pageSchedulerLogger.AddInternalTimeToFirstByte(timeToFirstByte);
            return;
        }

        _pageSchedulerLogger.AddExternalTimeToFirstByte(timeToFirstByte);
    }

    /// <summary>
    /// Only pages that are both internal and from an HTML source raise the HTML crawled count.
    /// </summary>
    private void IncrementHtmlPageCrawled(PageToCrawl page)
    {
        if (page.IsInternal && page.Source.IsHtmlSource())
        {
            _pageSchedulerProgress.IncrementHtmlPagesCrawled();
        }
    }

    /// <summary>
    /// Marks a crawl finished. Removing the page from the dequeued dictionary keeps it from being
    /// written back by RequeueDequeuedPagesToCrawl, and its page key is deleted at the next
    /// DeleteCrawledPages.
    /// </summary>
    public void IncrementCrawled(CrawledPage page)
    {
        IncrementCrawled(page.IsInternal);
        IncrementHtmlPageCrawled(page);

        // Remove from dequeued (because we are processing this with PageToCrawl object - not CrawledPage)
        _dequeuedPagesToCrawl.TryRemove(page.UriHash, out _);
        _pagesToDelete.Add(page.UriHash);
    }

    /// <summary>
    /// Raises both the stage and the overall crawled counts before the internal or external log
    /// counter.
    /// </summary>
    public void IncrementCrawled(bool isInternal)
    {
        _pageSchedulerStageProgress.IncrementCrawled();
        _pageSchedulerProgress.IncrementCrawled();
        
        if (isInternal)
        {
            _pageSchedulerLogger.IncrementInternalCrawled();
            return;
        }

        _pageSchedulerLogger.IncrementExternalCrawled();
    }

    /// <summary>
    /// Raises both the stage and the overall scheduled counts before the internal or external log
    /// counter.
    /// </summary>
    private void IncrementScheduled(bool isInternal)
    {
        _pageSchedulerStageProgress.IncrementScheduled();
        _pageSchedulerProgress.IncrementScheduled();
        
        if (isInternal)
        {
            _pageSchedulerLogger.IncrementInternalScheduled();
            return;
        }

        _pageSchedulerLogger.IncrementExternalScheduled();
    }

    /// <summary>
    /// External and non-HTML pages always pass without being counted. With MaxPagesToCrawl 500, the
    /// call at 499 scheduled passes and makes it 500; the next call sees 500 &gt;= 500, sets the
    /// flag and refuses.
    /// </summary>
    private bool TryIncrementHtmlPageScheduled(PageToCrawl page)
    {
        if (!page.IsInternal || !page.Source.IsHtmlSource())
            return true;

        using (_maximumPagesToCrawlLimitQueueReachedLock.EnterScope())
        {
            if (_maxHtmlPagesQueueLimitBeenReached)
                return false;

            if (TotalHtmlPagesScheduled >= _options.MaxPagesToCrawl)
            {
                _maxHtmlPagesQueueLimitBeenReached = true;
                _logger.Warning(
                    "[PageSchedulerRedisCache.TryIncrementHtmlPageScheduled] Maximum queue limit reached. Total HTML Pages Scheduled: {TotalHtmlPagesScheduled}, Max: {MaxPagesToCrawl}",
                    TotalHtmlPagesScheduled,
                    _options.MaxPagesToCrawl);

                return false;
            }

            _pageSchedulerProgress.IncrementHtmlPagesScheduled();
            return true;
        }
    }

    #endregion
}
