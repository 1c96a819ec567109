/*
 * Runs one crawl-based step of a website audit as an inline process. Process binds the audit,
 * crawl log and cookie jar, asks the subclass through ShouldRun whether to run, then starts a
 * UrlResourceAnalyzer and runs the subclass's Crawl on a long-running task. The protected page
 * handlers turn crawler events into CrawledLogItem entries, buffer disallowed URLs for batch
 * insertion and collect time-to-first-byte samples, which a five-second timer folds into averages.
 * After the crawl, Process waits for the analyzer to drain, saves disallowed URLs, scheduled URLs,
 * cookies and robots data, and then picks a final log outcome from the crawl result and
 * WebsiteAuditCrawl.Status. Stop and Cancel save scheduled URLs and cancel the owned
 * CancellationTokenSource.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using CsQuery.StringScanner;
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Database;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Processing;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.ExcludedUrls;
using Dalrotix.Core.WebsiteAuditor.ExcludedUrls.Commands;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    #region Base WebsiteAnalyzer Process

    /// <summary>
    /// Subclasses supply ShouldRun, which decides whether Process does any crawling, and Crawl,
    /// which does the crawl itself and returns the result that Process inspects.
    /// </summary>
    internal abstract class BaseUrlAuditorProcess : InlineProcess
    {
        public          WebsiteAuditCrawl             WebsiteAuditCrawl    { get; set; }
        
        public          CrawlContext                  CrawlContext         => _crawlContext;
        public          CrawledLog                    CrawledLog           => _crawledLog;
        public          UrlResourceAnalyzer           UrlResourceAnalyzer  => _urlResourceAnalyzer;
        public          SchedulerRobotsDotText        RobotsDotText        { get; set; }
        public          ChromeClient                  ChromeClient         { get; set; }
        /// <summary>
        /// Guards every read, add and swap of _disallowedUrls, so a batch save cannot run while a
        /// handler is checking or adding an entry.
        /// </summary>
        private readonly object                       _disallowedUrlSaveLock = new object();
        private readonly object                       _excludedUrlSaveLock = new object();
        private readonly WebsiteAuditorCrawlerScheduler     _scheduler;
        private         Stopwatch                     _stopwatch;
        /// <summary>
        /// Used as the minimum number of time-to-first-byte samples needed before
        /// UpdateCrawlAverages computes a new average.
        /// </summary>
        private         int                           _maxUrlsPerSecond;
        private         bool                          _cancelled;
        private         System.Timers.Timer           _timer;
        private         CrawledLog                    _crawledLog;
        private         CookieInfoJar                 _cookieInfoJar;
        private         CrawlContext                  _crawlContext;
        /// <summary>
        /// Buffer of disallowed URLs keyed by hash. SaveDisallowedUrls replaces it with an empty
        /// dictionary on every flush.
        /// </summary>
        private         ConcurrentDictionary<long, UrlResource>   _disallowedUrls;
        private         ConcurrentDictionary<long, ExcludedUrl>   _excludedUrls;
        /// <summary>
        /// Millisecond samples from PageCrawlCompleted. Access is locked on the list itself, and
        /// the list is replaced once it has been averaged.
        /// </summary>
        private         List<int>                     _timeToFirstBytes;
        private         UrlResourceAnalyzer           _urlResourceAnalyzer;

        public WebCrawlerScheduler                    WebCrawlerScheduler => ProcessScheduler as WebCrawlerScheduler;
        /// <summary>
        /// Null when the process scheduler is not a WebsiteAuditorCrawlerScheduler.
        /// </summary>
        internal ConcurrentHashSet<long>              CrawledUrls => (ProcessScheduler as WebsiteAuditorCrawlerScheduler)?.CrawledUrls;

        public CancellationTokenSource          CancellationTokenSource { get;}
        public Uri                              RootUri { get; }
        public IWebsiteAuditorConfiguration     WebsiteAuditorConfiguration { get; }
        
        protected BaseUrlAuditorProcess(CrawlContext crawlContext, ChromeClient chromeClient, IWebsiteAuditorConfiguration websiteAuditorConfiguration, WebsiteAuditorCrawlerScheduler scheduler, string description, ILogger auditLogger) : base(description, auditLogger)
        {
            // Only a null configuration is rejected here. Every other argument is stored as given,
            // and RootUri is built from the configured Url.
            WebsiteAuditorConfiguration = websiteAuditorConfiguration ?? throw new ArgumentNullException(nameof(websiteAuditorConfiguration));
            _crawlContext  = crawlContext;
            _disallowedUrls = new ConcurrentDictionary<long, UrlResource>();
            _excludedUrls = new ConcurrentDictionary<long, ExcludedUrl>();
            CancellationTokenSource = new CancellationTokenSource();
            RootUri = UriUtilities.Create(WebsiteAuditorConfiguration.Url);
            ChromeClient = chromeClient;
            _scheduler     = scheduler;
            _timeToFirstBytes = new List<int>();
            // For example, a Chrome crawl with LimitUrlsPerSecond on and MaxUrlsPerSecondCount 5
            // gives 5. Any other crawler type, or a count of 0, falls back to
            // MaxConcurrentThreadCount, such as 10.
            _maxUrlsPerSecond =
                WebsiteAuditorConfiguration.CrawlerType == CrawlerType.Chrome
                && WebsiteAuditorConfiguration.LimitUrlsPerSecond
                && WebsiteAuditorConfiguration.MaxUrlsPerSecondCount > 0
                    ? WebsiteAuditorConfiguration.MaxUrlsPerSecondCount
                    : WebsiteAuditorConfiguration.MaxConcurrentThreadCount;
        }

        protected abstract bool ShouldRun();

        protected abstract CrawlResult Crawl();

        public override CrawledLog GetCrawledLog() => _crawledLog;

        /// <summary>
        /// Maps a crawl result to a progress state and persists the audit record. The failure
        /// branch either leaves the state as Running (pause), returns Complete (stop), or throws,
        /// and a throw skips the ClearProcessing and the save below.
        /// </summary>
        protected CrawlResult ProcessCrawlResult(CrawlResult result, out WebsiteAuditProgressState completedState)
        {
            completedState = WebsiteAuditProgressState.Running;

            // A null result, or an error whose message does not start with "Cannot call DoWork()",
            // counts as a failure. An error with that prefix is handled like a normal result.
            if (result == null || (result.ErrorOccurred && !result.ErrorException.Message.StartsWith("Cannot call DoWork()")))
            {
                switch (WebsiteAuditCrawl.Status)
                {
                    case WebsiteAuditorStatus.PauseRequested:
                    case WebsiteAuditorStatus.Paused:
                        break;
                    
                    case WebsiteAuditorStatus.StopRequested:
                    case WebsiteAuditorStatus.Stopped:
                        completedState = WebsiteAuditProgressState.Complete;
                        break;
                    
                    default:
                        completedState = WebsiteAuditProgressState.Error;

                        // The exception text is chosen in this order: ReasonForStop, then the
                        // inner exception message, then a generic text.
                        if (!string.IsNullOrEmpty(result?.ReasonForStop))
                            throw new Exception(result.ReasonForStop);

                        if (!string.IsNullOrEmpty(result?.ErrorException.Message))
                            throw new Exception(result?.ErrorException.Message);

                        throw new Exception("Website Crawl Errored");
                }
            }
            else
            {
                // Complete is set only when neither the result nor any pause or interruption
                // status asks to resume later. Otherwise the state stays Running.
                if (!result.Pause && WebsiteAuditCrawl.Status != WebsiteAuditorStatus.PauseRequested &&
                    WebsiteAuditCrawl.Status != WebsiteAuditorStatus.Paused
                    && WebsiteAuditCrawl.Status != WebsiteAuditorStatus.ScheduledPauseRequested
                    && WebsiteAuditCrawl.Status != WebsiteAuditorStatus.ScheduledPaused
                    && WebsiteAuditCrawl.Status != WebsiteAuditorStatus.ConnectionInterrupted)
                {
                    completedState = WebsiteAuditProgressState.Complete;
                }

                // A dropped connection overrides the outcome to Error and records
                // ConnectionInterrupted on the audit, which UpdateWebsiteCrawl below then saves.
                if (result.HasDroppedConnection)
                {
                    completedState = WebsiteAuditProgressState.Error;
                    WebsiteAuditCrawl.Status = WebsiteAuditorStatus.ConnectionInterrupted;
                }
            }

            _crawledLog?.ClearProcessing();

            UpdateWebsiteCrawl();

            return result;
        }

        public override void Process(WebsiteAuditCrawl websiteAuditCrawl, CrawledLog crawledLog, CookieInfoJar cookieInfoJar)
        {
            try
            {
                // Resets the per-run state, because the same instance can be run again with a new
                // audit and log.
                _cancelled          = false;
                WebsiteAuditCrawl            = websiteAuditCrawl;
                _crawledLog         = crawledLog;
                _cookieInfoJar      = cookieInfoJar;

                Log.Invoke(WebsiteAuditCrawl, "Initializing " + Description);

                // Seeds progress from the existing log. For example, resuming with 200 crawled and
                // 50 scheduled starts at 200 of 250.
                ProcessStatistics.Processed = _crawledLog.CrawlCount;
                ProcessStatistics.Total     = (_crawledLog.CrawlCount + _crawledLog.Scheduled);

                // When the subclass declines to run, the log is marked 100% complete and finished
                // without creating the analyzer or starting the timer. CrawlFinished copes with
                // the stopwatch still being null.
                if (!ShouldRun())
                {
                    UpdateCrawlLogAsCompleted();
                    FinializeCrawlerLogStatistics();
                    Log.Invoke(WebsiteAuditCrawl, Description + " Finished");
                    IsFinished = true;
                    CrawlFinished(null);
                    return;
                }

                // The analyzer is built fresh for each run from the current audit, configuration,
                // robots data and cookie jar, so RobotsDotText must already be set by the caller.
                _urlResourceAnalyzer = new UrlResourceAnalyzer(ProcessDatabaseSession, WebsiteAuditCrawl, WebsiteAuditorConfiguration, RobotsDotText, CancellationToken, Logger, _cookieInfoJar);

                // Starts the stopwatch and the averages timer before crawling begins.
                CrawlStarted();

                // Compares type names, so only the WebsiteAuditorCrawlProcess type logs the
                // generic crawling message.
                if (GetType().Name == typeof(WebsiteAuditorCrawlProcess).Name)
                {
                    Log.Invoke(WebsiteAuditCrawl, "Crawling Website");
                }
                else
                {
                    Log.Invoke(WebsiteAuditCrawl, Description + " Started");
                }

                IsRunning = true;

                CrawlResult crawlResult = null;

                // Cancellation and InvalidOperationException are swallowed silently, and other
                // exceptions are logged as fatal. In every such case crawlResult stays null, so
                // the outcome check below takes the failure path.
                try
                {
                    
                    _urlResourceAnalyzer.Start();
                    crawlResult = ProcessCrawl();
                }
                catch (OperationCanceledException)
                {
                }
                catch (System.InvalidOperationException)
                {
                }
                catch (Exception ex)
                {
                    Logger.Fatal(ex, "Error occurred within Website Auditor Process.");
                }

                Log.Invoke(WebsiteAuditCrawl, "Finalizing " + Description + " Data");

                // Polls once a second, for at most 60 seconds, until the analyzer reports nothing
                // in progress. After that the code carries on whether or not it has drained.
                if (_urlResourceAnalyzer.Processing > 0)
                {
                    for (var i = 0; i < 60; i++)
                    {
                        if (_urlResourceAnalyzer.Processing == 0)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                }

                Thread.Sleep(1000);
                // Finished is called after the wait even if items are still counted as processing.
                _urlResourceAnalyzer.Finished();

                Thread.Sleep(1000);

                // Flushes any disallowed URLs still buffered below the 1000-entry batch threshold.
                SaveDisallowedUrls();

                _scheduler.SaveScheduledUrls();

                _cookieInfoJar?.Save(ProcessDatabaseSession);

                // Unlike the cookie jar, RobotsDotText is used without a null check, so it must be
                // assigned before Process runs.
                RobotsDotText.Save(ProcessDatabaseSession, WebsiteAuditCrawl.Id);
                
                // Uses the same failure test as ProcessCrawlResult. Cancel, pause and stop
                // requests only log and return, while any other status marks the process finished
                // and errored and stops the timer.
                if (crawlResult == null || (crawlResult.ErrorOccurred && !crawlResult.ErrorException.Message.StartsWith("Cannot call DoWork()")))
                { 
                    switch (WebsiteAuditCrawl.Status)
                    {
                        case WebsiteAuditorStatus.CancelRequested:
                            Log.Invoke(WebsiteAuditCrawl, "Website Audit Cancelled");
                            break;
                        case WebsiteAuditorStatus.PauseRequested:
                            Log.Invoke(WebsiteAuditCrawl, "Website Audit Paused");
                            break;
                        case WebsiteAuditorStatus.StopRequested:
                            Log.Invoke(WebsiteAuditCrawl, "Website Audit Stopped");
                            break;
                        default:
                            Log.Invoke(WebsiteAuditCrawl, "Website Audit Errored");
                            IsFinished = true;
                            IsErrored = true;
                            CrawlErrored();
                            Logger.Fatal(crawlResult?.ErrorException, "An error occured within the " + Description);
                            break;

                    }

                    // This return skips CrawlFinished and the normal IsFinished at the end, but
                    // the finally block still stops the timer.
                    return;
                }
                else if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.PauseRequested || WebsiteAuditCrawl.Status == WebsiteAuditorStatus.Paused)
                {
                    // Flags the result as paused and writes the log counts, so a later run can
                    // resume from the stored state.
                    crawlResult.Pause = true;
                    UpdateCrawlLogAsCompleted();
                    FinializeCrawlerLogStatistics();
                    Log.Invoke(WebsiteAuditCrawl, Description + " Paused");
                }
                else if (WebsiteAuditCrawl.Status == WebsiteAuditorStatus.ConnectionInterrupted)
                {
                    // An interrupted connection is handled like a pause but is also flagged as
                    // errored.
                    crawlResult.Pause = true;
                    UpdateCrawlLogAsCompleted();
                    FinializeCrawlerLogStatistics();
                    IsErrored = true;
                    Log.Invoke(WebsiteAuditCrawl, Description + " Interrupted");
                }
                else if (IsStopped)
                {
                    UpdateCrawlLogAsCompleted();
                    FinializeCrawlerLogStatistics();
                    Log.Invoke(WebsiteAuditCrawl, Description + " Stopped");
                }
                else
                {
                    UpdateCrawlLogAsCompleted();
                    FinializeCrawlerLogStatistics();
                    Log.Invoke(WebsiteAuditCrawl, Description + " Finished");
                }

                // Stops the stopwatch, marks statistics complete and flushes disallowed URLs once
                // more.
                CrawlFinished(crawlResult);

                IsFinished = true;
            }
            catch (Exception e)
            {
                // Errors from setup or finalization are logged and not rethrown. The finally block
                // stops and disposes the timer on every path.
                Logger.Fatal(e, "Error occurred within " + Description + " Process.");
            }
            finally
            {
                StopAndDisposeTime();
            }
        }

        /// <summary>
        /// Runs Crawl on a dedicated LongRunning task and blocks until it ends. Any exception
        /// inside Crawl becomes a null result. If the token is cancelled first, Wait throws
        /// OperationCanceledException, which Process catches.
        /// </summary>
        private CrawlResult ProcessCrawl()
        {
            var executor = Task.Factory.StartNew(() => {
                try {
                    var result = Crawl();
                    // Statistics are pulled from the scheduler only after a successful Crawl, not
                    // when it throws.
                    UpdateProcessStatisticsFromScheduler();
                    return result;
                }
                catch {
                    return null;
                }
            }, CancellationToken, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            executor.Wait(CancellationToken);

            return executor.Result;
        }

        protected void CrawlStarted()
        {
            ProcessStatistics.IsStarted = true;
            // The stopwatch gives the elapsed whole seconds that UpdateCrawlAverages hands to the
            // log.
            _stopwatch                  = Stopwatch.StartNew();

            _crawledLog.SetUrlsPerSecond(WebsiteAuditorConfiguration.MaxUrlsPerSecondCount);

            // A one-shot five-second timer. AutoReset is off and the tick handler restarts it in
            // its finally block, so ticks never overlap even if an update is slow.
            _timer           = new System.Timers.Timer(5000);
            _timer.Elapsed  += TimerOnElapsed;
            _timer.AutoReset = false;
            _timer.Start();
        }

        protected void CrawlFinished(CrawlResult crawlResult)
        {
            _stopwatch?.Stop();
            ProcessStatistics.IsComplete = true;
            SaveDisallowedUrls();
        }

        /// <summary>
        /// Forces the statistics to started, complete and 100%, then writes the counts to the log
        /// and the main database. With no log, only the in-memory statistics change.
        /// </summary>
        private void UpdateCrawlLogAsCompleted()
        {
            ProcessStatistics.IsStarted     = true;
            ProcessStatistics.IsComplete    = true;
            ProcessStatistics.Completion    = 100;

            if (_crawledLog == null)
                return;

            _crawledLog.UpdateCounts(ProcessStatistics, _scheduler);
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlProcessDataCommand(WebsiteAuditCrawl));
        }

        /// <summary>
        /// Only the timer is stopped. The stopwatch is left as it is.
        /// </summary>
        protected void CrawlErrored()
        {
            StopAndDisposeTime();
        }

        /// <summary>
        /// True once the process has errored, finished, or been stopped.
        /// </summary>
        protected bool HasStopped()
        {
            return IsErrored || IsFinished || IsStopped;
        }

        public override IProcessScheduler GetProcessScheduler()
        {
            return _scheduler;
        }

        public override object GetProgressState()
        {
            // The crawl log itself serves as the progress object.
            return _crawledLog;
        }

        #region Events

        private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Runs on a thread-pool thread, so it shares the sample list with the crawl handlers
            // under its lock.
            UpdateCrawlAverages();
        }

        /// <summary>
        /// Refreshes the log's rate and average time to first byte. Any exception is swallowed so
        /// that the finally block always re-arms the timer.
        /// </summary>
        private void UpdateCrawlAverages()
        {
            try
            {
                if (_crawledLog == null)
                    return;

                // The elapsed time is truncated to whole seconds. The first tick, at about five
                // seconds, passes 5, and a value of 0 is never passed.
                var totalSeconds = (long)_stopwatch.Elapsed.TotalSeconds;

                if (totalSeconds > 0)
                {
                    _crawledLog.SetUrlsPerSecond(totalSeconds);
                }

                lock (_timeToFirstBytes)
                {
                    var count = _timeToFirstBytes.Count;

                    // Averages only once enough samples have arrived. For example, with a
                    // threshold of 3, the samples 120, 80 and 101 sum to 301, and 301 / 3 = 100.33
                    // rounds to 100 ms. With fewer samples they carry over to the next tick.
                    if (count >= _maxUrlsPerSecond)
                    {
                        var totalTimeToFirstByte = _timeToFirstBytes.Sum();

                        if (totalTimeToFirstByte > 0)
                        {
                            var average = totalTimeToFirstByte / (decimal)count;
                            _crawledLog.AverageTimeToFirstByte = (int)Math.Round(average, 0, MidpointRounding.AwayFromZero);
                        }

                        // The samples are discarded after each averaging pass, even when their sum
                        // was zero, so each average covers only the latest batch.
                        _timeToFirstBytes = new List<int>();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                _timer.Start();
            }
        }

        private void StopAndDisposeTime()
        {
            // Each call tolerates a timer that was never created, as happens when ShouldRun
            // returned false.
            _timer?.Stop();
            _timer?.Close();
            _timer?.Dispose();
        }

        private void IncrementUrlPerSecondCount()
        {
        }

        /// <summary>
        /// When a PageToCrawl is disallowed in PoliteWebCrawler
        /// as in the disallowed by robots.txt, then this method will be called
        /// which records the disallowed URL and adds it to the crawl log.
        /// </summary>
        protected void PageCrawlDisallowed(object sender, PageCrawlDisallowedArgs e)
        {
            // Errors are logged at debug level and the event is dropped, so one bad page does not
            // stop the crawl.
            try
            {
                // Disallowed pages with an HTML source are skipped unless SaveDisallowedUrls is
                // enabled. Pages from other sources are always recorded.
                if (e.PageToCrawl.IsHtmlSource() && !WebsiteAuditorConfiguration.SaveDisallowedUrls)
                    return;

                bool UrlsDisallowedContains()
                {
                    lock (_disallowedUrlSaveLock)
                    {
                        return _disallowedUrls.ContainsKey(e.PageToCrawl.UriHash);
                    }
                }

                // Duplicates are found by hash only within the current buffer. After a flush, a
                // URL that is seen again is recorded again.
                if (UrlsDisallowedContains())
                {
                    return;
                }

                // for full audit log
                var item = new CrawledLogItem
                {
                    Url           = string.Intern(e.PageToCrawl.Url),
                    Status        = "Disallowed",
                    HttpStatus    = "None",
                    IndexableStatus = "Disallowed",
                    ContentType   = "Unknown",
                    RequestTime   = "None",
                    Source        = e.PageToCrawl.Source
                };

                // The analyzer builds the stored resource from the page, the disallow reason and
                // the matching rule.
                var urlResource = _urlResourceAnalyzer.AnalyzerDisallowedUrl(e.PageToCrawl, e.DisallowedReason, e.DisallowRule);

                lock (_disallowedUrlSaveLock)
                {
                    _disallowedUrls.TryAdd(urlResource.UrlHash, urlResource);
                }

                lock (_disallowedUrlSaveLock)
                {
                    // The buffer is flushed to the database once it holds more than 1000 entries,
                    // that is, on the 1001st. Monitor locks are reentrant, so the nested lock and
                    // the lock inside SaveDisallowedUrls do not block this thread.
                    if (_disallowedUrls.Count > 1000)
                    {
                        lock (_disallowedUrlSaveLock)
                        {
                            SaveDisallowedUrls();
                        }
                    }
                }

                // The item goes straight into the log under "Disallowed" without the progress
                // update that UpdateCrawlerLog performs, so disallowed URLs do not advance the
                // progress counter.
                AddCrawlerLogItem(item);
            }
            catch (Exception exception)
            {
                Logger.Debug(exception, "An error occurred whilst save disallowed data for " + e.PageToCrawl.Url);
            }
        }

        /// <summary>
        /// Takes a snapshot of the buffer, swaps in an empty dictionary and inserts the snapshot as
        /// one command, all under the lock. Concurrent handlers therefore wait for the insert to
        /// finish, and an empty buffer causes no database call.
        /// </summary>
        private void SaveDisallowedUrls()
        {
            lock (_disallowedUrlSaveLock)
            {
                // save disallowed to db
                var toSave = _disallowedUrls?.Select(d => d.Value).ToList();

                _disallowedUrls?.Clear();
                _disallowedUrls = new ConcurrentDictionary<long, UrlResource>();

                if (toSave == null || toSave.Count == 0)
                    return;

                ProcessDatabaseSession.Execute(new InsertDisallowedUrlsCommand(toSave));
            }
        }

        /// <summary>
        /// Records each excluded URL once, keyed by its hash, and the first URL seen for a hash is
        /// kept.
        /// </summary>
        protected void PageCrawlExcludedAsync(object sender, PageCrawlExcludedArgs e)
        {
            try
            {
                bool UrlsExcludedContains()
                {
                    return _excludedUrls.ContainsKey(e.PageToCrawl.UriHash);
                }

                void AddIfNotExists()
                {
                    var excludedUrl = new ExcludedUrl()
                    {
                        Url = e.PageToCrawl.Url
                    };

                    // TryAdd drops a duplicate added by another thread between the check and this
                    // call.
                    _excludedUrls.TryAdd(e.PageToCrawl.UriHash, excludedUrl);
                }

                if (UrlsExcludedContains())
                {
                    return;
                }

                AddIfNotExists();
            }
            catch (Exception exception)
            {
                Logger.Debug(exception, "An error occurred whilst save disallowed data for " + e.PageToCrawl.Url);
            }
        }

        protected void PageCrawlStarting(object sender, PageCrawlStartingArgs e)
        {
            // Pages are tracked as in progress from this event until PageCrawlProcessed.
            // ProcessCrawlResult clears any entries that are left.
            _crawledLog.AddProcessingItem(e.PageToCrawl);
        }

        protected void PageCrawlProcessed(object sender, PageCrawlStartingArgs e)
        {
            _crawledLog.RemoveProcessingItem(e.PageToCrawl);
        }

        /// <summary>
        /// Turns a crawled page into a log entry with a status, HTTP code, content type,
        /// indexability and request time, and adds a time-to-first-byte sample.
        /// </summary>
        protected void PageCrawlCompleted(object sender, PageCrawlCompletedArgs e)
        {
            UrlResource urlResource = null;

            try
            {
                // A null result from the analyzer is logged as "Error".
                urlResource = _urlResourceAnalyzer.AnalyzerSuccesfulUrl(e.CrawledPage);

                var httpStatus = urlResource?.HttpStatus;
                
                // for full audit log
                var item = new CrawledLogItem
                {
                    Url             = string.Intern(e.CrawledPage.Url),
                    HttpStatus      = httpStatus == null ? "None" : string.Intern(httpStatus.ToString()),
                    ContentType     = ContentTypeString.ToString(urlResource?.ContentType),
                    IndexableStatus = IndexableStatusString.ToStringSimplified(urlResource?.IndexableStatus),
                    Source          = (urlResource?.UrlSource).GetValueOrDefault()
                };

                string s;
                
                // Status precedence: no analyzed resource, or an exception with no response, gives
                // "Error". Otherwise the crawl status alone decides when robots directives are
                // ignored.
                if (urlResource == null)
                    s = "Error";
                else if (e.CrawledPage.Exception != null && e.CrawledPage.HttpWebResponse == null)
                {
                    s = "Error";
                    Logger.Debug(e.CrawledPage.Exception.Message + " " + e.CrawledPage.Url);
                }
                else
                {
                    if (!((IHyperLinkParserConfiguration)WebsiteAuditorConfiguration).RespectRobotsDirectives)
                    {
                        switch (urlResource.CrawlStatus)
                        {
                            case CrawlStatus.Success:
                                s = "Success";
                                break;
                            case CrawlStatus.Redirect:
                                s = "Redirect";
                                break;
                            case CrawlStatus.NotFound:
                                s = "Not Found";
                                break;
                            case CrawlStatus.Forbidden:
                                s = "Forbidden";
                                break;
                            case CrawlStatus.Timeout:
                                s = "Timeout";
                                break;
                            default:
                                s = "Error";
                                break;
                        }
                    }
                    else
                    {
                        // When robots directives are respected, indexability overrides the crawl
                        // status. For example, a 200 page marked noindex becomes "Noindexed",
                        // which the log still counts as a success.
                        if (urlResource.IndexableStatus == IndexableStatus.Disallowed)
                        {
                            s = "Disallowed";
                        }
                        else if (urlResource.IndexableStatus == IndexableStatus.Noindex
                                 || urlResource.IndexableStatus == IndexableStatus.NoindexNofollow)
                        {
                            s = "Noindexed";
                        }
                        else if (urlResource.IndexableStatus == IndexableStatus.Canonicalized
                                 || urlResource.IndexableStatus == IndexableStatus.CanonicalizedNoindex
                                 || urlResource.IndexableStatus == IndexableStatus.CanonicalizedNoindexNofollow)
                        {
                            s = "Canonicalized";
                        }
                        else
                        {
                            switch (urlResource.CrawlStatus)
                            {
                                case CrawlStatus.Success:
                                    s = "Success";
                                    break;
                                case CrawlStatus.Redirect:
                                    s = "Redirect";
                                    break;
                                case CrawlStatus.NotFound:
                                    s = "Not Found";
                                    break;
                                case CrawlStatus.Forbidden:
                                    s = "Forbidden";
                                    break;
                                case CrawlStatus.Timeout:
                                    s = "Timeout";
                                    break;
                                default:
                                    s = "Error";
                                    break;
                            }
                        }
                    }
                }

                item.Status = s;

                if (urlResource != null)
                {
                    var timeToFirstByte = 0;

                    // Uses the analyzer's time to first byte when it has one. Otherwise it falls
                    // back to the whole request duration rounded to milliseconds, for example
                    // 412.5 becomes 413.
                    if (!urlResource.TimeToFirstByte.HasValue)
                    {
                        timeToFirstByte = (int)Math.Round((e.CrawledPage.RequestCompleted - e.CrawledPage.RequestStarted).TotalMilliseconds, 0, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        timeToFirstByte = (int)Math.Round(urlResource.TimeToFirstByte.Value, 0, MidpointRounding.AwayFromZero);
                    }

                    // Zero-millisecond timings are shown but not sampled for the average.
                    if (timeToFirstByte > 0)
                    {
                        lock (_timeToFirstBytes)
                        {
                            _timeToFirstBytes.Add(timeToFirstByte);
                        }
                    }

                    // For example, 999 is shown as "999ms" and 1250 as "1.3s", because 1.25 rounds
                    // away from zero.
                    if (timeToFirstByte > 999)
                    {
                        item.RequestTime = $"{Math.Round(timeToFirstByte / 1000m, 1, MidpointRounding.AwayFromZero)}s";
                    }
                    else
                    {
                        item.RequestTime = $"{timeToFirstByte}ms";
                    }
                }

                UpdateCrawlerLog(item);
            }
            catch (Exception exception)
            {
                Logger.Debug(exception, "An error occurred whilst auditing " + e.CrawledPage.Url);
            }
            finally
            {
                // The page is disposed on every path, so neither the analyzer nor the log may keep
                // a reference to it after this handler returns.
                e.CrawledPage?.Dispose();
            }
        }

        /// <summary>
        /// Maps URL types to the Internal, External or Resource labels. A null value or any
        /// unlisted type gives "Unknown".
        /// </summary>
        private string GetUrlType(UrlType? urlType)
        {
            if (urlType.HasValue)
            {
                switch (urlType)
                {
                    case UrlType.Internal:
                        return "Internal";
                    case UrlType.ExternalHreflang:
                    case UrlType.External:
                    case UrlType.ExternalAmp:
                        return "External";
                    case UrlType.InternalResource:
                    case UrlType.ExternalResource:
                        return "Resource";
                }
            }

            return "Unknown";
        }


        #endregion

        #region Updating Logs

        /// <summary>
        /// Adds the item to the log, then advances the progress counter and refreshes the log
        /// statistics. Nothing happens when no log is bound.
        /// </summary>
        private void UpdateCrawlerLog(CrawledLogItem item)
        {
            if (_crawledLog == null)
                return;

            AddCrawlerLogItem(item);
            IncrementUrlPerSecondCount();
            UpdateCrawlLog();
        }

        protected void UpdateCrawlLog()
        {
            IncrementAndUpdateProgressCounter(_crawledLog);
            UpdateCrawlerLogStatistics();
        }

        /// <summary>
        /// Routes an item to a log bucket by its status text. "Noindexed" and "Canonicalized" count
        /// as successes, and unrecognized text is dropped without effect.
        /// </summary>
        private void AddCrawlerLogItem(CrawledLogItem item)
        {
            switch (item.Status)
            {
                case "Found":
                    _crawledLog.AddFoundToLog(item);
                    break;

                case "Redirect":
                    _crawledLog.AddRedirectToLog(item);
                    break;

                case "Success":
                    _crawledLog.AddSuccessToLog(item);
                    break;

                case "Noindexed":
                    _crawledLog.AddSuccessToLog(item);
                    break;

                case "Canonicalized":
                    _crawledLog.AddSuccessToLog(item);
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

                case "Failed":
                case "Error":
                    _crawledLog.AddErrorToLog(item);
                    break;
            }
        }

        /// <summary>
        /// Writes the final statistics from Progress into the log and persists the audit's process
        /// data to the main database.
        /// </summary>
        private void FinializeCrawlerLogStatistics()
        {
            if (_crawledLog == null)
                return;

            var statistics = Progress();
            _crawledLog.Finish(statistics);
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlProcessDataCommand(WebsiteAuditCrawl));
        }

        /// <summary>
        /// Refreshes the running counts only. Nothing is written to the database here.
        /// </summary>
        private void UpdateCrawlerLogStatistics()
        {
            if (_crawledLog == null)
                return;

            var statistics = Progress();
            _crawledLog.UpdateCounts(statistics, _scheduler);
        }

        #endregion

        #region Stop/Cancel

        /// <summary>
        /// The timer is released by StopAndDisposeTime in Process's finally block, not here.
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Stop saves the scheduled URLs but leaves the scheduler running, while Cancel also
        /// cancels the scheduler. Both then cancel the token source.
        /// </summary>
        public override void Stop()
        {
            SaveSaveScheduledUrls(false);
            CancelProcess();
        }

        public override void Cancel()
        {
            SaveSaveScheduledUrls(true);
            CancelProcess();
        }

        private void CancelProcess()
        {
            // Cancel is called only on the first request, and later calls do nothing.
            if (!CancellationTokenSource.IsCancellationRequested)
            {
                CancellationTokenSource.Cancel();
            }
        }

        private void SaveSaveScheduledUrls(bool cancelScheduler)
        {
            // Does nothing when the process scheduler is not a WebCrawlerScheduler.
            var scheduler = ProcessScheduler as WebCrawlerScheduler;
            
            scheduler?.SaveScheduledUrls();

            if (cancelScheduler)
                scheduler?.Cancel();
        }

        /// <summary>
        /// Persists the audit record, including any status change made in ProcessCrawlResult, to
        /// the main database.
        /// </summary>
        public void UpdateWebsiteCrawl()
        {
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(WebsiteAuditCrawl));
        }

        #endregion
    }

    #endregion
}
