/*
 * Runs one crawl stage of a website audit and records its outcome. Process prepares the crawled
 * log, cookie jar, optional crawl-time statistics and a UrlResourceAnalyzer. It then runs the
 * subclass's Crawl on a long-running task, waits for the analyzer to drain, and saves disallowed
 * URLs, scheduled URLs, cookies and robots data before logging the final state. While the crawl
 * runs, the protected On... hooks turn each page into a CrawledLogItem routed into status buckets
 * of the CrawledLog and collect time-to-first-byte samples. A one-shot five-second timer, re-armed
 * after each run, turns those samples into averages. Stop and Cancel flip the lifecycle flags once
 * under a lock and persist or cancel the scheduler; ProcessCrawlResult maps a CrawlResult and the
 * crawl status to a progress state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Polly;
using Serilog;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Http;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Processing;
using Dalrotix.Core.Robots;
using Dalrotix.Core.SpellCheck;
using Dalrotix.Core.Uris;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.Data;
using Dalrotix.HtmlParser.CssSelectors;
using Dalrotix.HtmlParser.Parsers;
using Dalrotix.Licensing.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Crawler.RateLimiting;
using Dalrotix.Core.Crawler.RateLimiting.Integration;
using Dalrotix.Common.Utility;
using Dalrotix.Core.WebsiteAuditor.Statistics;
using SchedulerRobotsDotText = Dalrotix.Core.Robots.SchedulerRobotsDotText;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    /// <summary>
    /// Subclasses supply ShouldRun and Crawl and call the protected On... hooks from their crawler
    /// events; this base owns setup, finalisation, persistence and the averages timer around them.
    /// </summary>
    public abstract class BaseCrawlerProcess : InlineProcess
    {
        /// <summary>
        /// Guards StopAndCancel so the stop and cancel flags and the scheduler save happen once,
        /// even when Stop and Cancel are called from different threads at the same time.
        /// </summary>
        private readonly Lock _clearUpLock = new();
        /// <summary>
        /// Serialises the duplicate check, the add and the flush of _disallowedUrls;
        /// SaveDisallowedUrls swaps in a new dictionary while holding it.
        /// </summary>
        private readonly Lock _disallowedUrlSaveLock = new();
        /// <summary>
        /// Used both as the timer interval and as the window, in seconds, passed to
        /// SetUrlsPerSecond or SetHtmlUrlsPerSecond when averages are recalculated.
        /// </summary>
        private const int NumberOfSecondsToRecalculateAverages = 5;

        // Log-throttling templates passed to RepeatedEventLog.ShouldLog.
        private const string UpdateCrawlAveragesFailedTemplate = "Error updating crawl averages for crawl {WebsiteAuditCrawlId}";
        private const string SaveDisallowedFailedTemplate = "An error occurred whilst save disallowed data for {Url}";
        private const string UpdateLogRowFailedTemplate = "An error occurred whilst updating the log row for {Url}";
        private const string AuditUrlFailedTemplate = "An error occurred whilst auditing {Url}";
        /// <summary>
        /// Supplies the link scheduler to the analyzer, is saved at the end of Process and feeds
        /// UpdateCounts; GetProcessScheduler returns it, while SaveSaveScheduledUrls switches on
        /// the inherited ProcessScheduler instead.
        /// </summary>
        private readonly IWebsiteAuditPageScheduler _pageScheduler;
        /// <summary>
        /// Created in CrawlStarted, so it is null when the process exits early; CrawlFinished reads
        /// it with null-conditional access for that reason.
        /// </summary>
        private Stopwatch _stopwatch;
        /// <summary>
        /// Minimum number of time-to-first-byte samples that must build up before
        /// UpdateCrawlAverages recalculates the average.
        /// </summary>
        private readonly int _maxUrlsPerSecond;

        // In-process guards for repeated log messages.
        private readonly RepeatedEventLog _repeatedEvents;
        /// <summary>
        /// One-shot timer created in CrawlStarted and torn down by StopAndDisposeTime; null until
        /// the crawl starts.
        /// </summary>
        private System.Timers.Timer _timer;
        private CrawledLog _crawledLog;
        private CookieInfoJar _cookieInfoJar;
        private readonly CrawlContext _crawlContext;
        /// <summary>
        /// Disallowed URL resources waiting to be written, keyed by URL hash. It is not readonly
        /// because SaveDisallowedUrls replaces the instance after each flush.
        /// </summary>
        private ConcurrentDictionary<long, UrlResource> _disallowedUrls;
        /// <summary>
        /// Time-to-first-byte samples in milliseconds, added by OnPageCrawlCompleted and drained by
        /// UpdateCrawlAverages; both lock on the list object itself, and the drain replaces it with
        /// a new list.
        /// </summary>
        private List<int> _timeToFirstBytes;
        private UrlResourceAnalyzer _urlResourceAnalyzer;
        /// <summary>
        /// Null when crawl-time statistics are disabled or fail to initialise; Process null-checks
        /// it before flushing and disposing, and hands it to the analyzer as is.
        /// </summary>
        private ICrawlTimeStatistics _crawlTimeStatistics;
        /// <summary>
        /// When this returns false, Process marks the log complete, finalises statistics and
        /// finishes without crawling.
        /// </summary>
        protected abstract bool ShouldRun();
        /// <summary>
        /// Runs on a dedicated long-running task through ProcessCrawl; a null result or one with
        /// ErrorOccurred is handled as a failed crawl.
        /// </summary>
        protected abstract CrawlResult Crawl();
        public WebsiteAuditCrawl WebsiteAuditCrawl { get; set; }
        public CrawlContext CrawlContext => _crawlContext;
        public CrawledLog CrawledLog => _crawledLog;
        public SchedulerRobotsDotText RobotsDotText { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; }
        public Uri RootUri { get; }
        public IWebsiteAuditorConfiguration WebsiteAuditorConfiguration { get; }
        /// <summary>
        /// Null whenever the inherited scheduler is a different type, such as the SQLite or
        /// frontier schedulers.
        /// </summary>
        public PageSchedulerInMemory PageSchedulerInMemory => ProcessScheduler as PageSchedulerInMemory;
        public HtmlLinkParser HtmlLinkParser { get; }
        public UriCache UriCache { get; }
        public Settings Settings { get; }
        public CrawlerProcessOptions CrawlerProcessOptions { get; }
        /// <summary>
        /// Passed to every UpdateCounts call so the crawled log can report whether depth limiting
        /// cut the crawl short.
        /// </summary>
        public bool MaximumCrawlDepthReached { get; set; }

        /// <summary>
        /// Copies collaborators out of the options; nothing here touches the database. RootUri
        /// comes from UriHelper.TryCreate on the configured URL.
        /// </summary>
        protected BaseCrawlerProcess(CrawlerProcessOptions crawlerProcessOptions, string description) : base(description, crawlerProcessOptions.Logger)
        {
            CrawlerProcessOptions = crawlerProcessOptions;
            WebsiteAuditorConfiguration = crawlerProcessOptions.WebsiteAuditorConfiguration;
            HtmlLinkParser = crawlerProcessOptions.HtmlLinkParser;
            Settings = crawlerProcessOptions.Settings;
            RobotsDotText = crawlerProcessOptions.SchedulerRobotsDotText;
            UriCache = crawlerProcessOptions.UriCache;
            _crawlContext = crawlerProcessOptions.CrawlContext;
            _disallowedUrls = new ConcurrentDictionary<long, UrlResource>();
            CancellationTokenSource = new CancellationTokenSource();            
            RootUri = UriHelper.TryCreate(WebsiteAuditorConfiguration.Url);
            _pageScheduler = crawlerProcessOptions.WebsiteAuditPageScheduler;
            UriCache = crawlerProcessOptions.UriCache;
            _repeatedEvents = RepeatedEventLog.For(WebsiteAuditorConfiguration);
            _timeToFirstBytes = new List<int>();

            // Example: LimitUrlsPerSecond true with MaxUrlsPerSecondCount 20 gives 20; if the
            // limit is off or the count is 0, the thread count is used instead, e.g. 8.
            _maxUrlsPerSecond = (WebsiteAuditorConfiguration.LimitUrlsPerSecond && (WebsiteAuditorConfiguration.MaxUrlsPerSecondCount > 0)) ? WebsiteAuditorConfiguration.MaxUrlsPerSecondCount : WebsiteAuditorConfiguration.MaxConcurrentThreadCount;
        }

        /// <summary>
        /// Returns null until Process has assigned the crawled log.
        /// </summary>
        public override CrawledLog GetCrawledLog()
        {
            return _crawledLog;
        }
        
        /// <summary>
        /// Called by subclasses after a crawl to turn its result into a progress state. The state
        /// starts as Running. A null result, or an error whose message does not start with the
        /// "Cannot call DoWork()" prefix, goes down the failure branch. In that branch, paused
        /// statuses keep Running and stop or cancel requests yield Complete. Any other status
        /// throws, which skips ClearProcessing and UpdateWebsiteCrawl below.
        /// </summary>
        protected CrawlResult ProcessCrawlResult(CrawlResult result, out WebsiteAuditProgressState completedState)
        {
            completedState = WebsiteAuditProgressState.Running;

            // Errors whose message begins with this exact prefix (ordinal match) are treated as a
            // normal result rather than a failure.
            if (result is null || (result.ErrorOccurred && !result.ErrorException.Message.StartsWith("Cannot call DoWork()", StringComparison.Ordinal)))
            {
                switch (WebsiteAuditCrawl.Status)
                {
                    case WebsiteAuditorStatus.PauseRequested:
                    case WebsiteAuditorStatus.Paused:
                        Logger.Information("Crawl is paused or pause requested");
                        break;

                    case WebsiteAuditorStatus.StopRequested:
                    case WebsiteAuditorStatus.CancelRequested:
                        Logger.Information("Crawl stop or cancel requested, marking as complete");
                        completedState = WebsiteAuditProgressState.Complete;
                        break;

                    default:
                        completedState = WebsiteAuditProgressState.Error;
                        // The exception text prefers ReasonStopped, then the error message, then a
                        // generic message.
                        if (!string.IsNullOrEmpty(result?.ReasonStopped))
                        {
                            throw new Exception(result.ReasonStopped);
                        }

                        if (!string.IsNullOrEmpty(result?.ErrorException.Message))
                        {
                            throw new Exception(result?.ErrorException.Message);
                        }

                        throw new Exception("Website Crawl Errored");
                }
            }
            else
            {
                // Applied before the state is resolved: a rate-limit Pause sets the status to
                // PauseRequested, which ResolveCrawlCompletionState then answers by keeping
                // Running instead of Complete.
                ApplyRateLimitLifecycleRequest(result);

                completedState = ResolveCrawlCompletionState(
                    completedState,
                    result.Pause,
                    CancellationTokenSource.IsCancellationRequested,
                    WebsiteAuditCrawl.Status);

                // A dropped connection overrides whatever was resolved above with Error, and
                // stamps both the interrupted and saved-status times.
                if (result.HasDroppedConnection)
                {
                    completedState = WebsiteAuditProgressState.Error;
                    WebsiteAuditCrawl.Status = WebsiteAuditorStatus.ConnectionInterrupted;
                    WebsiteAuditCrawl.InterruptedDate = DateTime.Now;
                    WebsiteAuditCrawl.SavedStatusAt = DateTime.Now;
                }
            }

            // Clears the in-flight processing rows and persists the crawl on both the paused and
            // the completed paths.
            _crawledLog?.ClearProcessing();
            UpdateWebsiteCrawl();

            return result;
        }

        /// <summary>
        /// Does nothing without a rate-limit request. A Pause action moves the crawl into the pause
        /// lifecycle and writes the status at once; any other action is treated as an early finish
        /// that abandons pending rows.
        /// </summary>
        private void ApplyRateLimitLifecycleRequest(CrawlResult result)
        {
            var request = result.RateLimitRequest;
            if (request is null)
            {
                return;
            }

            if (request.Action == RateLimitLifecycleAction.Pause)
            {
                Logger.Warning("Rate-limit recovery requested a pause ({ReasonCode}) for {Description}; entering the audit pause lifecycle", request.ReasonCode, Description);

                // The crawl's own pause reason wins; the request message is used only when
                // ReasonForPause is null.
                WebsiteAuditCrawl.PausedReason = result.ReasonForPause ?? request.Message;
                WebsiteAuditCrawl.Status = WebsiteAuditorStatus.PauseRequested;
                WebsiteAuditCrawl.SavedStatusAt = DateTime.Now;

                // Written to the main database straight away, so the new status is stored before
                // ProcessCrawlResult reaches UpdateWebsiteCrawl.
                MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlStatusCommand(WebsiteAuditCrawl));

                // Rows still pending are flagged as waiting while the audit is paused.
                _crawledLog?.MarkPendingRowsWaiting("Audit paused — rate limit");
            }
            else
            {
                Logger.Warning("Rate-limit recovery requested an early finish ({ReasonCode}) for {Description}; results collected so far are finalised", request.ReasonCode, Description);

                // The audit finishes now: pending rows will never be attempted, so swap their
                // activity for a human-readable explanation.
                _crawledLog?.AbandonPendingRows("Not retried — audit finished");
            }
        }

        /// <summary>
        /// Example: with neither flag set, status Finished returns Complete, while Paused, Resuming
        /// or ConnectionInterrupted returns currentState unchanged. With resultPaused or
        /// cancellationRequested true, currentState comes back whatever the status.
        /// </summary>
        internal static WebsiteAuditProgressState ResolveCrawlCompletionState(
            WebsiteAuditProgressState currentState,
            bool resultPaused,
            bool cancellationRequested,
            WebsiteAuditorStatus status)
        {
            if (resultPaused || cancellationRequested)
            {
                return currentState;
            }

            switch (status)
            {
                case WebsiteAuditorStatus.PauseRequested:
                case WebsiteAuditorStatus.Paused:
                case WebsiteAuditorStatus.Interrupted:
                case WebsiteAuditorStatus.Resuming:
                case WebsiteAuditorStatus.ConnectionInterrupted:
                    return currentState;

                default:
                    return WebsiteAuditProgressState.Complete;
            }
        }

        /// <summary>
        /// Entry point for the stage; the whole body sits in a try so any exception is logged
        /// rather than thrown, and the finally always disposes statistics and the timer. The steps
        /// run in order: bind state, early exit, set up dictionary, statistics and analyzer, crawl,
        /// drain, save, then report.
        /// </summary>
        public override void Process(WebsiteAuditCrawl websiteAuditCrawl, CrawledLog crawledLog, CookieInfoJar cookieInfoJar)
        {
            try
            {
                Logger.Information("Starting process for {Description} with crawl {WebsiteAuditCrawlId}", Description, websiteAuditCrawl.Id);
                WebsiteAuditCrawl = websiteAuditCrawl;
        
                _crawledLog = crawledLog;
                _cookieInfoJar = cookieInfoJar;
                LogEvent(WebsiteAuditCrawl, "Initializing " + Description);
        
                // Seeds progress from the log so a resumed crawl continues its counts: CrawlCount
                // 300 with Scheduled 200 gives Processed 300 and Total 500.
                ProcessStatistics.Processed = _crawledLog.CrawlCount;
                ProcessStatistics.Total = _crawledLog.CrawlCount + _crawledLog.Scheduled;
        
                // Checks the shared crawl context's token, not this process's own
                // CancellationTokenSource, before deciding to skip the crawl.
                if (_crawlContext.CancellationTokenSource.IsCancellationRequested || !ShouldRun())
                {
                    Logger.Information("Process cancelled or should not run for {Description}", Description);
                    UpdateCrawlLogAsCompleted();
                    this.FinalizeCrawlerLogStatistics();
                    LogEvent(WebsiteAuditCrawl, (Description + " Finished"));
                    IsFinished = true;
                    // CrawlFinished(null) also flushes any disallowed URLs; the early return still
                    // passes through the finally block.
                    CrawlFinished(null);
                    return;
                }
        
                // Stays null when spell checking is off; the analyzer receives it either way.
                Dictionary<string, HashSet<string>> customDictionary = null;
                if (WebsiteAuditorConfiguration.CheckSpellings)
                {
                    Logger.Information("Loading spell checker dictionary for {Description}", Description);
                    customDictionary = SpellingDictionaryClient.LoadCustomDictionaryWords(Logger);
                }

                var settings = StaticServiceProvider.Common.SettingsHelper.Settings;
                var dalrotixConfig = StaticServiceProvider.Common.DalrotixConfig;
        
                if (WebsiteAuditCrawl.Settings.UseCrawlTimeStatistics)
                {
                    Logger.Information("Initializing crawl-time statistics tracker for {Description}", Description);
                    try
                    {
                        // Database-backed schedulers store the statistics database inside the
                        // crawl folder: cache/crawltime_stats.db.
                        // Other backends use the in-memory tracker persisted through the process database.
                        if (WebsiteAuditCrawl.CacheType.IsDatabaseBacked())
                        {
                            var statsDbPath = Path.Combine(WebsiteAuditCrawl.DataDirectoryPath, "cache", "crawltime_stats.db");
                            // Rows are written in batches of 5000; the in-memory tracker below
                            // flushes every 1000 instead.
                            _crawlTimeStatistics = new CrawlTimeStatisticsSqliteCache(
                                Logger,
                                statsDbPath,
                                WebsiteAuditorConfiguration,
                                batchSize: 5000);
                            Logger.Information("Created SQLite-based statistics tracker for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                        }
                        else
                        {
                            var statsPersistence = new SqliteCrawlTimeStatisticsPersistence(
                                Logger,
                                ProcessDatabaseSession,
                                WebsiteAuditCrawl.Id);
                            _crawlTimeStatistics = new InMemoryCrawlTimeStatistics(
                                Logger,
                                statsPersistence,
                                WebsiteAuditorConfiguration,
                                flushThreshold: 1000);
                            Logger.Information("Created in-memory statistics tracker with SQLite persistence for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                        }

                        // Loads saved state synchronously. A failure here or in either constructor
                        // is caught below, statistics are dropped to null and the crawl goes on
                        // without them.
                        _crawlTimeStatistics.LoadStateAsync(CancellationToken).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error initializing crawl-time statistics for crawl {WebsiteAuditCrawlId} - continuing without statistics tracking", WebsiteAuditCrawl.Id);
                        _crawlTimeStatistics = null;
                    }
                }
                else
                {
                    Logger.Information("Crawl-time statistics disabled for {Description}", Description);
                    _crawlTimeStatistics = null;
                }
        
                Logger.Information("Initializing URL Resource Analyzer for {Description}", Description);
                // Built after the statistics tracker so it can receive it, possibly null, together
                // with the cookie jar and the scheduler's link scheduler.
                _urlResourceAnalyzer = new UrlResourceAnalyzer(
                    dalrotixConfig.IsCloud,
                    settings,
                    ProcessDatabaseSession,
                    WebsiteAuditCrawl,
                    WebsiteAuditorConfiguration,
                    RobotsDotText,
                    HtmlLinkParser,
                    UriCache,
                    CancellationToken,
                    Logger,
                    _cookieInfoJar,
                    _pageScheduler.LinkScheduler,
                    customDictionary,
                    _crawlTimeStatistics);

                // The rate-limit callbacks are attached before Start, so the first committed batch
                // and the first queued result are already reported.
                var rateLimitRecovery = CrawlerProcessOptions.RateLimitRecovery;
                if (rateLimitRecovery is not null)
                {
                    _urlResourceAnalyzer.BatchCommitted = rateLimitRecovery.OnBatchCommitted;
                    _urlResourceAnalyzer.ResultQueuedForInsert = rateLimitRecovery.MarkResultQueued;
                }

                // Starts the stopwatch and averages timer before the crawl. The event text is
                // chosen by exact runtime type name, so only WebsiteAuditorCrawlProcess itself
                // logs "Crawling Website".
                CrawlStarted();
                if (string.Equals(GetType().Name, nameof(WebsiteAuditorCrawlProcess), StringComparison.Ordinal))
                {
                    LogEvent(WebsiteAuditCrawl, "Crawling Website");
                }
                else
                {
                    LogEvent(WebsiteAuditCrawl, (Description + " Started"));
                }
        
                IsRunning = true;
        
                CrawlResult result = null;
        
                // Exceptions from starting the analyzer or from the crawl are logged and
                // swallowed; result then stays null and is reported as a failure below.
                // ObjectDisposedException is ignored without logging.
                try
                {
                    Logger.Information("Starting URL Resource Analyzer for {Description}", Description);
                    _urlResourceAnalyzer.Start();
                    result = ProcessCrawl();            
                }
                catch (OperationCanceledException)
                {
                    Logger.Warning("Operation cancelled for {Description}", Description);
                }
                catch (ObjectDisposedException)
                {
                    
                }
                catch (InvalidOperationException)
                {
                    Logger.Warning("Invalid operation for {Description}", Description);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error occurred within Website Auditor Process for {Description}", Description);
                }
        
                LogEvent(WebsiteAuditCrawl, "Finalizing " + Description + " Data");
                
                // Wait for any pending analyzer work to complete before finishing
                if (_urlResourceAnalyzer.Processing > 0)
                {
                    Logger.Information("Waiting for URL Resource Analyzer to finish processing {Count} items for {Description}", _urlResourceAnalyzer.Processing, Description);
                    // Wait up to 60 seconds for remaining work
                    for (int i = 0; i < 60; i++)
                    {
                        if (_urlResourceAnalyzer.Processing == 0)
                            break;
                        Thread.Sleep(1000);
                    }
                }
                
                // Extra time to ensure any last remaining crawled logs for process are added
                Thread.Sleep(1000);
                
                Logger.Information("Finishing URL Resource Analyzer for {Description}", Description);
                // Finished is called only after the drain wait and a one-second pause, so late log
                // items can still reach the analyzer.
                _urlResourceAnalyzer.Finished();
                
                // Give background tasks a moment to start their shutdown
                Thread.Sleep(1000);
        
                // Flush crawl-time statistics before MainDatabase saves critical data
                if (_crawlTimeStatistics != null)
                {
                    try
                    {
                        Logger.Information("Flushing crawl-time statistics for {Description}", Description);
                        _crawlTimeStatistics.FlushAsync(CancellationToken).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error flushing crawl-time statistics for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl?.Id);
                        // Do not fail crawl for statistics errors
                    }
                }
        
                // Disallowed URLs, scheduled URLs, cookies and robots data are saved on every path
                // that reaches here, before the outcome is decided. The cookie jar is
                // null-checked; RobotsDotText is not.
                SaveDisallowedUrls();
                _pageScheduler.SaveScheduledUrls();
                _cookieInfoJar?.Save(ProcessDatabaseSession);
                RobotsDotText.Save(ProcessDatabaseSession, WebsiteAuditCrawl.Id);
        
                // Same failure test as ProcessCrawlResult, so both places agree on what counts as
                // an errored crawl.
                if (result is null || (result.ErrorOccurred && !result.ErrorException.Message.StartsWith("Cannot call DoWork()", StringComparison.Ordinal)))
                {
                    // For cancel, pause and stop requests only an event is logged: CrawlFinished
                    // is not called and IsFinished is not set here.
                    switch (WebsiteAuditCrawl.Status)
                    {
                        case WebsiteAuditorStatus.CancelRequested:
                            LogEvent(WebsiteAuditCrawl, "Website Audit Cancelled");
                            Logger.Information("Website audit cancelled for {Description}", Description);
                            break;
                        
                        case WebsiteAuditorStatus.PauseRequested:
                            LogEvent(WebsiteAuditCrawl, "Website Audit Paused");
                            Logger.Information("Website audit paused for {Description}", Description);
                            break;
                        
                        case WebsiteAuditorStatus.StopRequested:
                            LogEvent(WebsiteAuditCrawl, "Website Audit Stopped");
                            Logger.Information("Website audit stopped for {Description}", Description);
                            break;
                        
                        // Only an unexpected status marks the process finished and errored, and
                        // CrawlErrored stops the averages timer immediately.
                        default:
                            LogEvent(WebsiteAuditCrawl, "Website Audit Errored");
                            IsFinished = true;
                            IsErrored = true;
                            CrawlErrored();
                            Logger.Error(result?.ErrorException, "An error occurred within the {Description}", Description);
                            break;
                    
                    }
                }
                else
                {
                    // On the success path the crawl status picks the branch; every branch marks
                    // the log complete and finalises statistics before logging.
                    if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.PauseRequested || WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Paused)
                    {
                        result.Pause = true;
                        UpdateCrawlLogAsCompleted();
                        FinalizeCrawlerLogStatistics();
                        LogEvent(WebsiteAuditCrawl, (Description + " Paused"));
                        Logger.Information("Website audit paused for {Description}", Description);
                    }
                    else if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.ConnectionInterrupted)
                    {
                        // A connection interruption is handled like a pause (result.Pause is set
                        // so it can resume) but also flags the process as errored.
                        result.Pause = true;
                        UpdateCrawlLogAsCompleted();
                        FinalizeCrawlerLogStatistics();
                        IsErrored = true;
                        LogEvent(WebsiteAuditCrawl, (Description + " Interrupted"));
                        Logger.Information("Website audit interrupted for {Description}", Description);
                    }
                    else if (IsStopped)
                    {
                        UpdateCrawlLogAsCompleted();
                        FinalizeCrawlerLogStatistics();
                        LogEvent(WebsiteAuditCrawl, (Description + " Stopped"));
                        Logger.Information("Website audit stopped for {Description}", Description);
                    }
                    else
                    {
                        UpdateCrawlLogAsCompleted();
                        FinalizeCrawlerLogStatistics();
                        LogEvent(WebsiteAuditCrawl, (Description + " Finished"));
                        Logger.Information("Website audit finished for {Description}", Description);
                    }            
            
                    // CrawlFinished flushes disallowed URLs again, which writes nothing when the
                    // save above already emptied the dictionary.
                    CrawlFinished(result);
                    IsFinished = true;
                }
                
                // End of process
                SendFailureLog(WebsiteAuditCrawl, result);

            }
            catch (Exception ex)
            {
                // Catches anything not handled above, including exceptions thrown while saving, so
                // Process itself does not throw.
                Logger.Error(ex, "Website Audit: Error occurred within {Description} Process.", Description);
            }
            finally
            {
                // Runs on every exit, including the early return, so the timer and the statistics
                // tracker are released.
                Logger.Information("Cleanup for {Description}", Description);
                
                // Dispose crawl-time statistics
                if (_crawlTimeStatistics != null)
                {
                    try
                    {
                        _crawlTimeStatistics.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error disposing crawl-time statistics for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl?.Id);
                    }
                }

                StopAndDisposeTime();
            }
        }

        /// <summary>
        /// Only writes log entries. A Finished crawl warns when it audited zero or one URL; other
        /// statuses are logged as errors only in cloud mode, and only for Interrupted or
        /// ConnectionInterrupted.
        /// </summary>
        private void SendFailureLog(WebsiteAuditCrawl websiteAuditCrawl, CrawlResult result = null)
        {
            string reason = result?.ReasonStopped;
            
            switch (websiteAuditCrawl.Status)
            {
                case WebsiteAuditorStatus.Finished:

                    if (websiteAuditCrawl.NumberOfAuditedUrls == 0)
                    {
                        Logger.Warning("Zero URLs crawled for crawl {WebsiteAuditCrawlId}, stopped reason {StoppedReason}", websiteAuditCrawl.Id, reason);
                    }
                    else if (websiteAuditCrawl.NumberOfAuditedUrls == 1)
                    {
                        Logger.Warning("Only one URL crawled for crawl {WebsiteAuditCrawlId}, stopped reason {StoppedReason}", websiteAuditCrawl.Id, reason);
                    }

                    break;
                
                default:

                    // Outside cloud mode non-finished statuses are not logged at all.
                    if (!DalrotixConfig.IsCloud)
                    {
                        break;
                    }
                    
                    switch (websiteAuditCrawl.Status)
                    {
                        case WebsiteAuditorStatus.Interrupted:
                            Logger.Error("Interrupted audit status for crawl {WebsiteAuditCrawlId}, stopped reason {StoppedReason}", websiteAuditCrawl.Id, reason);
                            break;

                        case WebsiteAuditorStatus.ConnectionInterrupted:
                            Logger.Error("Connection interrupted audit status for crawl {WebsiteAuditCrawlId}, stopped reason {StoppedReason}", websiteAuditCrawl.Id, reason);
                            break;
                    }

                    break;
            }
        }
        

        /// <summary>
        /// Runs Crawl on a dedicated long-running thread and blocks until it returns.
        /// CancellationToken.None is used for both start and wait, so cancellation cannot abandon
        /// the wait; the crawl has to end on its own. A crawl exception is logged and turned into a
        /// null result.
        /// </summary>
        private CrawlResult ProcessCrawl()
        {
            Logger.Information("Starting crawl task with long running option");
            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    var crawlResult = Crawl();
                    // Pulls the final counts from the scheduler on the crawl thread before the
                    // result is handed back.
                    UpdateProcessStatisticsFromScheduler(null);
                    return crawlResult;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error occurred during crawl execution for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl?.Id);
                    return null;
                }

            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            task.Wait(CancellationToken.None);
            return task.Result;
        }

        /// <summary>
        /// Marks progress as started, starts the stopwatch and arms the first timer tick five
        /// seconds out.
        /// </summary>
        protected void CrawlStarted()
        {
            Logger.Information("Starting crawl process with timer interval: {Interval}s", NumberOfSecondsToRecalculateAverages);
            ProcessStatistics.IsStarted = true;
            _stopwatch = Stopwatch.StartNew();

            // Seeds the rate display with the configured maximum until the first timer tick
            // measures a real value.
            _crawledLog.SetUrlsPerSecond((decimal)WebsiteAuditorConfiguration.MaxUrlsPerSecondCount);

            _timer = new System.Timers.Timer(TimeSpan.FromSeconds(NumberOfSecondsToRecalculateAverages).TotalMilliseconds);
            _timer.Elapsed += TimerOnElapsed;
            // AutoReset is off, so each tick fires once and UpdateCrawlAverages re-arms it in its
            // finally; runs cannot overlap and each interval starts after the previous run ends.
            _timer.AutoReset = false;
            _timer.Start();
        }

        /// <summary>
        /// Stops the stopwatch, marks progress complete and flushes disallowed URLs; it does not
        /// touch the timer.
        /// </summary>
        protected void CrawlFinished(CrawlResult crawlResult)
        {
            Logger.Information("Crawl finished, Total elapsed time: {ElapsedTime}", _stopwatch?.Elapsed);
            _stopwatch?.Stop();            
            ProcessStatistics.IsComplete = true;
            SaveDisallowedUrls();
        }

        /// <summary>
        /// Forces progress to 100% and complete, even on pause or stop paths, then pushes counts
        /// into the crawled log. The crawl's process data is serialised before the command is
        /// built, which the update command relies on. Does nothing but warn when the log is null.
        /// </summary>
        private void UpdateCrawlLogAsCompleted()
        {
            var statistics = Progress();
            statistics.IsStarted = true;
            statistics.IsComplete = true;
            statistics.Completion = 100;

            if (_crawledLog is null)
            {
                Logger.Warning("Crawled log is null, cannot update");
                return;
            }

            _crawledLog.UpdateCounts(statistics, _pageScheduler, MaximumCrawlDepthReached);
            UpdateWebsiteAuditCrawlProcessDataCommand.Serialize(WebsiteAuditCrawl);
            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlProcessDataCommand(WebsiteAuditCrawl));
        }

        /// <summary>
        /// Only stops and disposes the averages timer.
        /// </summary>
        protected void CrawlErrored()
        {
            StopAndDisposeTime();
        }

        /// <summary>
        /// True once any of the errored, finished or stopped flags is set.
        /// </summary>
        protected bool HasStopped()
        {
            return IsErrored || IsFinished || IsStopped;
        }

        public override IProcessScheduler GetProcessScheduler()
        {
            return _pageScheduler;
        }

        /// <summary>
        /// The crawled log doubles as the progress state object; null before Process runs.
        /// </summary>
        public override object GetProgressState()
        {
            return _crawledLog;
        }

        private void TimerOnElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
        {
            UpdateCrawlAverages();
        }

        /// <summary>
        /// Recalculates the URL rate every tick and the average time to first byte once enough
        /// samples exist. Failures are logged through the throttling guard, and the timer is
        /// re-armed in the finally either way.
        /// </summary>
        private void UpdateCrawlAverages()
        {
            try
            {
                if (_crawledLog is null)
                {
                    return;
                }

                // Calculate average crawl time across time period
                if (_crawlContext.CrawlConfiguration.CrawlerType == CrawlerType.Bot)
                {
                    _crawledLog.SetHtmlUrlsPerSecond(NumberOfSecondsToRecalculateAverages);
                }
                else
                {
                    _crawledLog.SetUrlsPerSecond(NumberOfSecondsToRecalculateAverages);
                }
                
                lock (_timeToFirstBytes)
                {
                    var count = _timeToFirstBytes.Count;
                    // Example with _maxUrlsPerSecond 20: 25 samples summing 5000 give an average
                    // of 200 ms and the list is reset; with 12 samples nothing changes and they
                    // keep building up.
                    if (count >= _maxUrlsPerSecond)
                    {
                        var sum = _timeToFirstBytes.Sum();                        
                        // A zero sum leaves the previous average in place, though the samples are
                        // still discarded.
                        if (sum > 0)
                        {
                            _crawledLog.AverageTimeToFirstByte = (int)Math.Round((decimal)sum / count, 0, MidpointRounding.AwayFromZero);
                        }
                        _timeToFirstBytes = new List<int>();
                    }
                }
            }
            catch (Exception ex)
            {
                if (_repeatedEvents.ShouldLog(Logger, UpdateCrawlAveragesFailedTemplate, ex))
                {
                    Logger.Error(ex, UpdateCrawlAveragesFailedTemplate, WebsiteAuditCrawl?.Id);
                }
            }
            finally
            {
                _timer.Start();
            }

        }

        /// <summary>
        /// Unsubscribes the handler first so a tick that is already queued does not recalculate;
        /// does nothing when the timer was never created.
        /// </summary>
        private void StopAndDisposeTime()
        {
            if (_timer != null)
            {
                _timer.Elapsed -= TimerOnElapsed;
            }

            _timer?.Stop();
            _timer?.Close();
            _timer?.Dispose();
        }

        /// <summary>
        /// Records a URL blocked from crawling when SaveDisallowedUrls is on. Duplicates by hash
        /// are dropped, the analyzer builds the resource, and the pending set is flushed to the
        /// database once it passes 1000 entries. Errors are logged through the throttling guard and
        /// not rethrown.
        /// </summary>
        protected void OnPageCrawlDisallowed(PageToCrawl pageToCrawl, string disallowedReason, string disallowRule)
        {
            try
            {
                if (!WebsiteAuditorConfiguration.SaveDisallowedUrls)
                {
                    return;
                }

                lock (_disallowedUrlSaveLock)
                {
                    // The duplicate check uses the page's UriHash, while the entry below is stored
                    // under the analyzer's UrlHash.
                    if (_disallowedUrls.ContainsKey(pageToCrawl.UriHash))
                    {
                        return;
                    }
                }

                // The log item is taken from a shared object pool and filled with fixed
                // placeholder values, since no request was made.
                var crawledLogItem = Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Get();
                crawledLogItem.Url = string.Intern(pageToCrawl.Url);
                crawledLogItem.Status = "Disallowed";
                crawledLogItem.HttpStatus = "None";
                crawledLogItem.IndexableStatus = "Disallowed";
                crawledLogItem.ContentType = "Unknown";
                crawledLogItem.RequestTime = "None";
                crawledLogItem.Source = pageToCrawl.Source;

                var urlResource = _urlResourceAnalyzer.AnalyzerDisallowedUrl(pageToCrawl, disallowedReason, disallowRule);

                lock (_disallowedUrlSaveLock)
                {
                    _disallowedUrls.TryAdd(urlResource.UrlHash, urlResource);
                }

                lock (_disallowedUrlSaveLock)
                {
                    // Example: the 1001st distinct entry triggers a single insert of all 1001
                    // resources and leaves an empty dictionary.
                    if (_disallowedUrls.Count > 1000)
                    {
                        lock (_disallowedUrlSaveLock)
                        {
                            SaveDisallowedUrls();
                        }
                    }
                }

                // Goes straight into the Disallowed bucket through AddCrawlerLogItem, so unlike
                // completed pages it does not increment the progress counter.
                AddCrawlerLogItem(crawledLogItem);
            }
            catch (Exception ex)
            {
                if (_repeatedEvents.ShouldLog(Logger, SaveDisallowedFailedTemplate, ex))
                {
                    Logger.Warning(ex, SaveDisallowedFailedTemplate, pageToCrawl.Url);
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of the pending resources, replaces the dictionary, and writes the
        /// snapshot with one insert command. An empty snapshot writes nothing. Called from the
        /// hook, from CrawlFinished and at the end of Process.
        /// </summary>
        private void SaveDisallowedUrls()
        {
            lock (_disallowedUrlSaveLock)
            {
                var urlsToSave = _disallowedUrls?.Select(item => item.Value).ToList();
                _disallowedUrls?.Clear();
                _disallowedUrls = new ConcurrentDictionary<long, UrlResource>();
                if (urlsToSave is null || urlsToSave.Count == 0)
                {
                    return;
                }

                ProcessDatabaseSession.ExecuteCommand(new InsertDisallowedUrlsCommand(urlsToSave));
            }
        }

        /// <summary>
        /// Adds an in-flight row to the crawled log; OnPageCrawlProcessed removes it, and
        /// ProcessCrawlResult clears any that remain.
        /// </summary>
        protected void OnPageCrawlProcessing(PageToCrawl pageToCrawl)
        {
            _crawledLog.AddProcessingItem(pageToCrawl);
        }

        protected void OnPageCrawlProcessed(PageToCrawl pageToCrawl)
        {
            _crawledLog.RemoveProcessingItem(pageToCrawl);
        }

        /// <summary>
        /// Forwards rate-limit attempt changes into the crawled log's work-state rows; a null log
        /// only warns, and update failures are logged through the throttling guard.
        /// </summary>
        public void OnRateLimitAttemptStateChanged(RateLimitAttemptStateChanged change)
        {
            if (_crawledLog is null)
            {
                Logger.Warning("Crawled log is null, cannot update");
                return;
            }

            try
            {
                _crawledLog.UpsertWorkState(change);
            }
            catch (Exception ex) 
            {
                if (_repeatedEvents.ShouldLog(Logger, UpdateLogRowFailedTemplate, ex))
                {
                    Logger.Warning(ex, UpdateLogRowFailedTemplate, change?.Url);
                }
            }
        }


        /// <summary>
        /// Turns a finished page into a crawled log item and a time-to-first-byte sample. Retrying
        /// pages are analysed as retries and logged as "Retrying". Other pages get a status from
        /// the crawl outcome and, when robots directives are respected, from indexability first.
        /// Exceptions are logged through the throttling guard, and the item is then not added.
        /// </summary>
        protected void OnPageCrawlCompleted(CrawledPage crawledPage)
        {
            UrlResource urlResource = null;
            try
            {
                CrawledLogItem item;
                if (crawledPage.Retrying)
                {
                    urlResource = _urlResourceAnalyzer.AnalyzeRetrying(crawledPage);
                    
                    var logItemHttpStatusCode = urlResource?.HttpStatus;
                    
                    item = Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Get();
                    item.Url = string.Intern(crawledPage.Url);
                    item.HttpStatus = (logItemHttpStatusCode is null) ? "None" : string.Intern(logItemHttpStatusCode.ToString());
                    item.ContentType = "Unknown";
                    item.IndexableStatus = "Error";
                    // Falls back to UriSource.Unknown when there is no resource or its source has
                    // no value.
                    item.Source = urlResource?.UrlSource.GetValueOrDefault() ?? UriSource.Unknown;
                    item.Status = "Retrying";
                }
                else
                {
                    urlResource = _urlResourceAnalyzer.AnalyzeSuccessfulUrl(crawledPage);

                    // A NULL resource means the analyzer dropped this URL. The crawled log item
                    // below still reaches the report, but the resource row is lost: record the
                    // hole so it can be surfaced.
                    if (urlResource == null)
                    {
                        // Reports the dropped resource to rate-limit recovery, when configured, by
                        // hash and depth.
                        CrawlerProcessOptions.RateLimitRecovery?.OnAnalyzerDropped(crawledPage.UriHash, crawledPage.CrawlDepth);
                    }
                    
                    var logItemHttpStatusCode = urlResource?.HttpStatus;
                        
                    item = Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Get();
                    item.Url = string.Intern(crawledPage.Url);
                    item.HttpStatus = (logItemHttpStatusCode is null) ? "None" : string.Intern(logItemHttpStatusCode.ToString());
                    item.ContentType = ContentTypeString.ToString(urlResource?.ContentType);
                    item.IndexableStatus = IndexableStatusString.ToStringSimplified(urlResource?.IndexableStatus, crawledPage.IsSubDomain);
                    item.Source = urlResource?.UrlSource.GetValueOrDefault() ?? UriSource.Unknown;

                    string status;
                    if (urlResource is null)
                    {
                        status = "Error";
                    }
                    else if (crawledPage.Exception != null && crawledPage.HttpWebResponse == null)
                    {
                        status = "Error";
                    }
                    else
                    {
                        // With robots directives ignored, the status comes from CrawlStatus alone;
                        // otherwise noindex, canonical and disallowed outcomes take precedence and
                        // CrawlStatus is the fallback.
                        if (!WebsiteAuditorConfiguration.RespectRobotsDirectives)
                        {
                            switch (urlResource.CrawlStatus)
                            {
                                case CrawlStatus.Success:
                                    status = "Success";
                                    break;
                                
                                case CrawlStatus.Redirect:
                                    status = "Redirect";
                                    break;
                                
                                case CrawlStatus.NotFound:
                                    status = "Not Found";
                                    break;
                                
                                case CrawlStatus.Forbidden:
                                    status = "Forbidden";
                                    break;
                                
                                case CrawlStatus.Timeout:
                                    status = "Timeout";
                                    break;
                                
                                default:
                                    status = "Error";
                                    break;
                            }
                        }
                        else
                        {
                            switch (urlResource.IndexableStatus)
                            {
                                case IndexableStatus.Disallowed:
                                    status = "Disallowed";
                                    break;
                                
                                case IndexableStatus.Noindex:
                                case IndexableStatus.NoindexNofollow:
                                    status = "Noindexed";
                                    break;
                                
                                case IndexableStatus.Canonicalized:
                                case IndexableStatus.CanonicalizedNoindex:
                                case IndexableStatus.CanonicalizedNoindexNofollow:
                                    status = "Canonicalized";
                                    break;
                                
                                default:
                                    switch (urlResource.CrawlStatus)
                                    {
                                        case CrawlStatus.Success:
                                            status = "Success";
                                            break;

                                        case CrawlStatus.Redirect:
                                            status = "Redirect";
                                            break;

                                        case CrawlStatus.NotFound:
                                            status = "Not Found";
                                            break;

                                        case CrawlStatus.Forbidden:
                                            status = "Forbidden";
                                            break;

                                        case CrawlStatus.Timeout:
                                            status = "Timeout";
                                            break;

                                        default:
                                            status = "Error";
                                            break;
                                    }
                                    break;
                            }
                        }
                    }

                    item.Status = status;
                }
                
                if (urlResource != null)
                {
                    // Prefers the analyzer's measured value; otherwise falls back to the whole
                    // request duration, from start to completion.
                    var timeToFirstByte = 0; 
                    if (!urlResource.TimeToFirstByte.HasValue)
                    {
                        timeToFirstByte = (int)Math.Round((crawledPage.RequestCompleted - crawledPage.RequestStarted).TotalMilliseconds, 0, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        timeToFirstByte = (int)Math.Round(urlResource.TimeToFirstByte.Value, 0, MidpointRounding.AwayFromZero);
                    }

                    // Only positive values become samples, so pages without timing do not drag the
                    // average down.
                    if (timeToFirstByte > 0)
                    {
                        lock (_timeToFirstBytes)
                        {
                            _timeToFirstBytes.Add(timeToFirstByte);
                        }
                    }
                        
                    // Example: 1250 ms becomes "1.3s" (1.25 rounded away from zero), while 999 ms
                    // stays "999ms".
                    if (timeToFirstByte > 999)
                    {
                        var sec = Math.Round(timeToFirstByte / 1000m, 1, MidpointRounding.AwayFromZero);
                        item.RequestTime = $"{sec}s";
                    }
                    else
                    {
                        item.RequestTime = $"{timeToFirstByte}ms";
                    }

                }
                
                // Adds the item to its bucket, then bumps the progress counter and refreshes the
                // counts.
                UpdateCrawlerLog(item);
            }
            catch (Exception ex)
            {
                if (_repeatedEvents.ShouldLog(Logger, AuditUrlFailedTemplate, ex))
                {
                    Logger.Warning(ex, AuditUrlFailedTemplate, crawledPage.Url);
                }
            }
        }

        /// <summary>
        /// Warns and skips when the crawled log has not been assigned.
        /// </summary>
        private void UpdateCrawlerLog(CrawledLogItem item)
        {
            if (_crawledLog is null)
            {
                Logger.Warning("Crawled log is null, cannot update");
                return;
            }

            AddCrawlerLogItem(item);
            UpdateCrawlLog();
        }

        /// <summary>
        /// Increments progress for one URL and then refreshes the log's counts from progress and
        /// the scheduler.
        /// </summary>
        private void UpdateCrawlLog()
        {
            IncrementAndUpdateProgressCounter(_crawledLog);
            UpdateCrawlerLogStatistics();
        }

        /// <summary>
        /// Routes an item by its status text; several texts share a bucket, e.g. Noindexed and
        /// Canonicalized count as successes. "No Content", "Failed" and "Found" are accepted here
        /// though this class does not produce them.
        /// </summary>
        private void AddCrawlerLogItem(CrawledLogItem item)
        {
            switch (item.Status)
            {
                case "Success":
                case "Noindexed":
                case "Canonicalized":
                    _crawledLog.AddSuccessToLog(item);
                    break;
                
                case "Redirect":
                    _crawledLog.AddRedirectToLog(item);
                    break;
                
                case "Forbidden":
                    _crawledLog.AddForbiddenToLog(item);
                    break;
                
                case "Not Found":
                case "No Content":
                    _crawledLog.AddNotFoundToLog(item);
                    break;
                
                case "Disallowed":
                    _crawledLog.AddDisallowedToLog(item);
                    break;
                
                case "Timeout":
                    _crawledLog.AddTimedOutToLog(item);
                    break;
                
                case "Retrying":
                    _crawledLog.AddRetryingToLog(item);
                    break;
                
                case "Failed":
                case "Error":
                    _crawledLog.AddErrorToLog(item);
                    break;
                
                case "Found":
                    _crawledLog.AddFoundToLog(item);
                    break;
                
                default:
                    // Unknown status values are not routed to any bucket.
                    break;
            }
        }

        /// <summary>
        /// Refreshes counts from the scheduler, updates the crawled log and persists the crawl's
        /// process data, serialising before the command as in UpdateCrawlLogAsCompleted.
        /// </summary>
        private void FinalizeCrawlerLogStatistics()
        {
            if (_crawledLog is null)
            {
                Logger.Warning("Crawled log is null, skipping finalization");
                return;
            }
            
            UpdateProcessStatisticsFromScheduler(null);
            UpdateCrawlerLogStatistics();
            UpdateWebsiteAuditCrawlProcessDataCommand.Serialize(WebsiteAuditCrawl);
            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlProcessDataCommand(WebsiteAuditCrawl));
        }

        /// <summary>
        /// Besides refreshing counts, this attaches the crawled log to the crawl entity so later
        /// database updates include it.
        /// </summary>
        private void UpdateCrawlerLogStatistics()
        {
            if (_crawledLog is null)
            {
                return;
            }
            
            var statistics = Progress();
            _crawledLog.UpdateCounts(statistics, _pageScheduler, MaximumCrawlDepthReached);
            WebsiteAuditCrawl.CrawledLog = _crawledLog;
        }
        /// <summary>
        /// Disposes only the process token source; the timer and statistics tracker are released in
        /// Process's finally.
        /// </summary>
        public override void Dispose()
        {
            CancellationTokenSource?.Dispose();
        }

        /// <summary>
        /// Graceful stop: flags are set and scheduled URLs saved, but the token is not cancelled.
        /// </summary>
        public override void Stop()
        {
            Logger.Information("Stopping process, saving scheduled URLs");
            StopAndCancel(false);
        }

        /// <summary>
        /// Like Stop, but also cancels this process's token source and clears the scheduler.
        /// </summary>
        public override void Cancel()
        {
            Logger.Information("Calling process, saving scheduled URLs");
            StopAndCancel(true);
        }

        /// <summary>
        /// Double-checked: the first test avoids the lock on repeat calls, the second stops a
        /// racing caller from saving or cancelling twice. Once either flag is set, later Stop or
        /// Cancel calls do nothing.
        /// </summary>
        private void StopAndCancel(bool cancelToken)
        {
            if (IsStopped || IsCancelled)
            {
                return;
            }

            lock (_clearUpLock)
            {
                if (IsStopped || IsCancelled)
                {
                    return;
                }

                IsStopped = true;
                IsRunning = false;
                // IsFinished is reset so a stopped process is not reported as finished until
                // Process sets it.
                IsFinished = false;
                IsCancelled = cancelToken;

                Logger.Information("Cancelling process, saving scheduled URLs and cancelling token");
                SaveSaveScheduledUrls(cancelToken);
                
                if (cancelToken)
                {
                    CancelProcess();
                }
            }
        }

        private void CancelProcess()
        {
            if (!CancellationTokenSource.IsCancellationRequested)
            {
                CancellationTokenSource.Cancel();
            }
        }

        /// <summary>
        /// The in-memory scheduler always saves its URLs. The SQLite and frontier schedulers save,
        /// cancel and clear only on cancel; on a graceful stop they are told Finished instead. Any
        /// other scheduler type is left untouched.
        /// </summary>
        private void SaveSaveScheduledUrls(bool cancelScheduler)
        {
            switch (this.ProcessScheduler)
            {
                case PageSchedulerInMemory scheduler:
                    scheduler.SaveScheduledUrls();
                    if (cancelScheduler)
                    {
                        scheduler.Cancel();
                        scheduler.Clear();
                    }
                    break;
                case PageSchedulerSqliteCache sqliteScheduler:
                    if (cancelScheduler)
                    {
                        sqliteScheduler.SaveScheduledUrls();
                        sqliteScheduler.Cancel();
                        sqliteScheduler.Clear();
                    }
                    else
                    {
                        // On graceful stop, we can let the scheduler handle pending DB operations
                        sqliteScheduler.Finished();
                    }
                    break;
                case Dalrotix.Core.Crawler.Frontier.PageSchedulerFrontier frontierScheduler:
                    if (cancelScheduler)
                    {
                        frontierScheduler.SaveScheduledUrls();
                        frontierScheduler.Cancel();
                        frontierScheduler.Clear();
                    }
                    else
                    {
                        frontierScheduler.Finished();
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes the whole crawl entity to the main database using the command's two fixed flags.
        /// </summary>
        public void UpdateWebsiteCrawl()
        {
            MainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlCommand(WebsiteAuditCrawl, true, false));
        }
    }
}
