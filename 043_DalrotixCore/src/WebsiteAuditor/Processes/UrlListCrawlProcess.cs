/*
 * Runs the URL-list step of a website audit as a crawler process. ShouldRun decides whether the
 * step runs, and Crawl then builds a URL-list store and page crawler, drives one crawl and writes
 * the resulting progress state back to the audit crawl record. Crawl attaches crawler events to
 * handlers in this class before starting and detaches them afterwards. Hashes of pages reported as
 * already crawled collect in a set and are saved to the database in batches when the crawl-started
 * event fires. Stop halts the crawler and disposes the store that Crawl created, checking each for
 * null first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.UrlList;
using Dalrotix.Core.WebsiteAuditor.UrlList.Commands;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    public class UrlListCrawlProcess : BaseCrawlerProcess
    {
        public const string ProcessDescription = "URL Lists";

        private UrlListPageCrawler _urlListCrawler;
        private IUrlListUrlsStore _urlListUrlsStore;

        /// <summary>
        /// PageAlreadyCrawled fills this set and WebCrawlerOnCrawlStarted empties it after saving.
        /// Because it is a set, a hash reported twice is saved only once.
        /// </summary>
        private readonly HashSet<long> _urlsAlreadyCrawled = new HashSet<long>();

        /// <summary>
        /// The description is "URL Lists" only when more than one URL list file is configured; zero
        /// or one file gives "URL List".
        /// </summary>
        public UrlListCrawlProcess(CrawlerProcessOptions crawlerProcessOptions) : base(crawlerProcessOptions, crawlerProcessOptions.WebsiteAuditorConfiguration.UrlListFiles.Count > 1 ? ProcessDescription : "URL List")
        {
        }

        /// <summary>
        /// Only PastedUrlsCount decides the answer. Missing settings or any exception count as no
        /// bulk URLs, with exceptions logged as a warning rather than thrown.
        /// </summary>
        private bool CheckBulkUrlsExist()
        {
            try
            {
                // Check if bulk URLs exist by examining the audit settings
                var settings = WebsiteAuditCrawl?.Settings;
                if (settings == null) return false;
                
                // If there are pasted URLs, then bulk URLs exist
                if (settings.PastedUrlsCount > 0)
                {
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Error checking for bulk URLs existence for audit {WebsiteAuditId}", WebsiteAuditCrawl?.WebsiteAuditId);
                return false;
            }
        }

        /// <summary>
        /// Only logs; unlike Stop, it neither halts the crawler nor disposes the store.
        /// </summary>
        public override void Interrupt()
        {
            Logger.Information("Interrupt called for URL list crawl process");
        }

        /// <summary>
        /// The checks run in a fixed order: already Complete, then no input, then stopped. So an
        /// audit with no files and no pasted URLs is marked Complete even when it has been stopped.
        /// </summary>
        protected override bool ShouldRun()
        {
            if (WebsiteAuditCrawl.WebsiteAuditProgress.UrlList == WebsiteAuditProgressState.Complete)
            {
                Logger.Information("URL List progress already marked as Complete, skipping crawl");
                return false;
            }

            var hasUrlListFiles = WebsiteAuditorConfiguration.UrlListFiles.HasItems();
            var hasBulkUrls = CheckBulkUrlsExist();
            
            Logger.Information("URL list validation - HasUrlListFiles: {HasUrlListFiles}, HasBulkUrls: {HasBulkUrls}", 
                hasUrlListFiles, hasBulkUrls);

            if (!hasUrlListFiles && !hasBulkUrls)
            {
                Logger.Information("No URL lists or bulk URLs found - marking URL list audit as complete");
                // Persisting Complete here means later runs take the first check and skip without
                // looking at the inputs again.
                WebsiteAuditCrawl.WebsiteAuditProgress.UrlList = WebsiteAuditProgressState.Complete;
                UpdateWebsiteCrawl();

                LogEvent(WebsiteAuditCrawl, "No URL Lists or Bulk URLs were found");

                return false;
            }

            if (HasStopped())
            {
                // A stopped audit leaves progress unchanged, so a resume runs this step.
                Logger.Information("URL list audit has been stopped - skipping");

                LogEvent(WebsiteAuditCrawl, "URL List audit has been stopped");

                return false;
            }

            Logger.Information("URL list crawl validation successful - proceeding with crawl");
            return true;
        }

        protected override CrawlResult Crawl()
        {
            Logger.Information("Starting URL list crawl for WebsiteAuditId: {WebsiteAuditId}", WebsiteAuditCrawl.WebsiteAuditId);
            
            try
            {
                // Clears a cancellation flag that may have been left set on an in-memory scheduler
                // before this crawl starts; other scheduler types are not touched.
                if (ProcessScheduler is PageSchedulerInMemory scheduler)
                {
                    scheduler.IsCancelled = false;
                }

                Logger.Information("Setting URL list progress to Running");
                // Running is saved before any setup, so a failure during setup moves the state
                // from Running to Error in the catch below.
                WebsiteAuditCrawl.WebsiteAuditProgress.UrlList = WebsiteAuditProgressState.Running;
                UpdateWebsiteCrawl();

                var websiteAudit = MainDatabaseSession.Query(new GetWebsiteAuditQuery(WebsiteAuditCrawl.WebsiteAuditId));
                // The store is created on each Crawl call from the audit's data directory. It is
                // kept in a field so that Stop can dispose it.
                _urlListUrlsStore = new UrlListUrlsDbStore(Logger, websiteAudit.DataDirectoryPath, false);
                var urlListUrlsService = new UrlListUrlsService(Logger, _urlListUrlsStore);

                _urlListCrawler = new UrlListPageCrawler(CrawlerProcessOptions, CrawlContext, WebsiteAuditCrawl, InitialCompletion, urlListUrlsService);

                // Handlers must be attached before StartCrawl so that the crawl-started,
                // already-crawled and scheduling-complete events reach this process.
                RegisterEvents(_urlListCrawler);

                LogEvent(WebsiteAuditCrawl, "URL List Auditor Started");

                // URLs are scheduled only if no earlier run recorded that scheduling finished.
                // ScheduleUrlsComplete and WebCrawlerOnCrawlStarted set that flag.
                var scheduleUrls = !WebsiteAuditCrawl.UrlListUrlsScheduled;
                Logger.Information("Starting crawl with RootUri: {RootUrl}, ScheduleUrls: {ScheduleUrls}", RootUri, scheduleUrls);

                // ProcessCrawlResult turns the crawler's result into the value this method returns
                // and into the progress state stored on the next lines.
                var result = ProcessCrawlResult(_urlListCrawler.StartCrawl(RootUri, scheduleUrls, CancellationTokenSource), out var state);
                Logger.Information("Crawl completed with state: {State}", state);

                WebsiteAuditCrawl.WebsiteAuditProgress.UrlList = state;

                // Update stopped reason if crawl was stopped and we don't already have one
                if (string.IsNullOrEmpty(WebsiteAuditCrawl.StoppedReason) && 
                    !string.IsNullOrEmpty(result.ReasonStopped))
                {
                    // A reason recorded earlier is kept. Otherwise a crawler reason R is stored as
                    // "URL List: R".
                    WebsiteAuditCrawl.StoppedReason = "URL List: " + result.ReasonStopped;
                    Logger.Information("Set stopped reason: {StoppedReason}", WebsiteAuditCrawl.StoppedReason);
                }

                UpdateWebsiteCrawl();

                // Detaches the same handler pairs that RegisterEvents attached.
                UnregisterEvents(_urlListCrawler);

                Logger.Information("Successfully completed URL list crawl for WebsiteAuditId: {WebsiteAuditId}", WebsiteAuditCrawl.WebsiteAuditId);
                
                return result;
            }
            catch (Exception ex)
            {
                // Writing the Error state is guarded on its own, so a failing save cannot replace
                // the original exception. That exception is logged next and not rethrown.
                try
                {
                    WebsiteAuditCrawl.WebsiteAuditProgress.UrlList = WebsiteAuditProgressState.Error;
                    UpdateWebsiteCrawl();
                }
                catch (Exception stateEx)
                {
                    Logger.Debug(stateEx, "Failed to update progress state to Error for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                }
                
                Logger.Error(ex, "Error occurred while crawling URL list for WebsiteAuditId: {WebsiteAuditId}", WebsiteAuditCrawl.WebsiteAuditId);
            }
            finally
            {
                try
                {
                    // Runs after both success and failure; the crawler may be stopped again later
                    // by the public Stop.
                    _urlListCrawler?.Stop();
                }
                catch (Exception stopEx)
                {
                    Logger.Error(stopEx, "Error stopping URL list crawler in finally block for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                }
            }

            // Reached only after an exception, so callers get null instead of a result.
            return null;
        }

        /// <summary>
        /// Each subscription here has a matching removal in UnregisterEvents, so a handler added to
        /// one list must be added to the other.
        /// </summary>
        private void RegisterEvents(UrlListPageCrawler urlListPageCrawler)
        {
            urlListPageCrawler.PageCrawlDisallowed += OnPageCrawlDisallowed;
            urlListPageCrawler.PageCrawledSuccessfully += OnPageCrawlCompleted;
            urlListPageCrawler.PageCrawlProcessing += OnPageCrawlProcessing;
            urlListPageCrawler.RateLimitAttemptStateChanged += OnRateLimitAttemptStateChanged;
            urlListPageCrawler.PageAlreadyCrawled += PageAlreadyCrawled;
            urlListPageCrawler.PageCrawlProcessed += OnPageCrawlProcessed;

            urlListPageCrawler.CrawlStarted += WebCrawlerOnCrawlStarted;
            urlListPageCrawler.Log += LogMessage;

            urlListPageCrawler.ScheduleUrlsComplete += ScheduleUrlsComplete;
        }

        private void UnregisterEvents(UrlListPageCrawler urlListPageCrawler)
        {
            urlListPageCrawler.PageCrawlDisallowed -= OnPageCrawlDisallowed;
            urlListPageCrawler.PageCrawledSuccessfully -= OnPageCrawlCompleted;
            urlListPageCrawler.PageCrawlProcessing -= OnPageCrawlProcessing;
            urlListPageCrawler.RateLimitAttemptStateChanged -= OnRateLimitAttemptStateChanged;
            urlListPageCrawler.PageAlreadyCrawled -= PageAlreadyCrawled;
            urlListPageCrawler.PageCrawlProcessed -= OnPageCrawlProcessed;

            urlListPageCrawler.CrawlStarted -= WebCrawlerOnCrawlStarted;
            urlListPageCrawler.Log -= LogMessage;

            urlListPageCrawler.ScheduleUrlsComplete -= ScheduleUrlsComplete;
        }

        /// <summary>
        /// Persisting the flag means a resumed audit passes scheduleUrls as false and does not
        /// schedule the list again.
        /// </summary>
        private void ScheduleUrlsComplete()
        {
            Logger.Information("URL scheduling completed");
            WebsiteAuditCrawl.UrlListUrlsScheduled = true;
            UpdateWebsiteCrawl();
        }

        /// <summary>
        /// Saves collected hashes in batches of 1000. For example, 2500 hashes give saves at 1000
        /// and 2000, then a final save of 500. Any save failure gets the batch size attached and is
        /// rethrown. Afterwards the method marks scheduling done, persists the crawl record and
        /// sets IsStarted.
        /// </summary>
        private void WebCrawlerOnCrawlStarted()
        {
            Logger.Information("Crawl started event triggered");
            
            if (_urlsAlreadyCrawled.Count > 0)
            {
                var totalUrls = _urlsAlreadyCrawled.Count;
                Logger.Information("Processing {TotalUrls} URLs already crawled", totalUrls);
                
                LogEvent(WebsiteAuditCrawl, $"Saving {totalUrls} URLs already crawled");

                var completed = 0;
                var entities = new List<UrlHashEntity>(1000);
                
                foreach (var urlHash in _urlsAlreadyCrawled)
                {
                    entities.Add(new UrlHashEntity() { UrlHash = urlHash });
                    completed++;
                    
                    if (completed % 1000 == 0)
                    {
                        LogEvent(WebsiteAuditCrawl, $"Saving {completed} of {totalUrls} URLs already crawled");

                        try
                        {
                            ProcessDatabaseSession.ExecuteCommand(new UpdateUrlResourcesFoundInUrlListCommand(entities));
                        }
                        catch (Exception e)
                        {
                            e.Data["BatchSize"] = entities.Count;
                            throw;
                        }
                        // A new list starts the next batch, so each command holds at most 1000
                        // entities.
                        entities = new List<UrlHashEntity>();
                    }
                }

                // Save any remaining entities
                try
                {
                    // The final save always runs, even with an empty list. With 2500 hashes it
                    // saves 500; with exactly 2000 it saves none.
                    ProcessDatabaseSession.ExecuteCommand(new UpdateUrlResourcesFoundInUrlListCommand(entities));
                    Logger.Information("Successfully saved final batch of {RemainingCount} URLs to database", entities.Count);
                }
                catch (Exception ex)
                {
                    ex.Data["BatchSize"] = entities.Count;
                    throw;
                }

                // Clearing after a successful save keeps a later crawl-started event from saving
                // these hashes again.
                _urlsAlreadyCrawled.Clear();
                Logger.Information("Cleared URLs already crawled collection after processing {TotalUrls} URLs", totalUrls);
            }

            // Set here as well as in ScheduleUrlsComplete, so the flag is true once crawling
            // begins.
            WebsiteAuditCrawl.UrlListUrlsScheduled = true;

            try
            {
                UpdateWebsiteCrawl();
            }
            catch (Exception e)
            {
                // The crawl record id is added to the exception data before it is rethrown,
                // identifying which record failed to save.
                e.Data["WebsiteAuditCrawlId"] = WebsiteAuditCrawl.Id;
                throw;
            }

            LogEvent(WebsiteAuditCrawl, "Crawling URL list");
            // IsStarted is set last, only after all saves and the record update have succeeded.
            IsStarted = true;
            Logger.Information("Crawl process started successfully, IsStarted set to true");
        }

        private void LogMessage(string message)
        {
            LogEvent(WebsiteAuditCrawl, message);
        }

        private void PageAlreadyCrawled(PageToCrawl pageToCrawl)
        {
            // Null pages and pages with a zero hash are ignored, so zero is never saved as a hash.
            if (pageToCrawl != null && pageToCrawl.UriHash != 0)
            {
                _urlsAlreadyCrawled.Add(pageToCrawl.UriHash);
            }
        }

        /// <summary>
        /// Stops the crawler, disposes the store, then runs the base Stop. Because of the null
        /// checks, calling this before Crawl runs only the base Stop.
        /// </summary>
        public override void Stop()
        {
            Logger.Information("Stopping URL list crawl process");
            
            if (_urlListCrawler != null)
            {
                _urlListCrawler.Stop();
            }
            
            if (_urlListUrlsStore != null)
            {
                _urlListUrlsStore.Dispose();
            }
            
            base.Stop();
        }
    }
}
