/*
 * Runs the main website crawl stage of an audit. It always runs: it marks Crawl progress Running,
 * creates a WebsitePageCrawler, wires its events and crawls from RootUri. If other crawl sources
 * are configured and the crawl ended in Error or crawled fewer than two URLs, it marks the
 * sitemap, URL list, Google Analytics and Search Console stages Complete and records a fatal audit
 * error. It then reports its own stage as Complete so post-processing can run. The final state and
 * stop reason are serialized and saved, and the crawler is stopped in a finally block.
 */
using System;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.RateLimiting;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    public class WebsiteAuditorCrawlProcess : BaseCrawlerProcess
    {
        public const string ProcessDescription = "Crawl Progress";

        private WebsitePageCrawler _webPageCrawler;
        
        public WebsiteAuditorCrawlProcess(CrawlerProcessOptions crawlerProcessOptions) : base(crawlerProcessOptions, ProcessDescription)
        {
        }

        /// <summary>
        /// This stage has no precondition.
        /// </summary>
        protected override bool ShouldRun() => true;

        public override void Stop()
        {
            Logger.Information("Stopping crawl process");
            _webPageCrawler?.Stop();
            base.Stop();
            Logger.Information("Crawl process stopped");
        }

        /// <summary>
        /// Unlike the URL list process, an interrupt here performs a full Stop.
        /// </summary>
        public override void Interrupt()
        {
            Logger.Information("Interrupting crawl process");
            Stop();
        }

        /// <summary>
        /// Returns the processed result, or null when an exception was caught and logged.
        /// </summary>
        protected override CrawlResult Crawl()
        {
            Logger.Information("Starting crawl process for root URI {RootUrl}", RootUri);
            
            try
            {
                WebsiteAuditCrawl.WebsiteAuditProgress.Crawl = WebsiteAuditProgressState.Running;
                UpdateWebsiteCrawl();

                _webPageCrawler = new WebsitePageCrawler(CrawlerProcessOptions, CrawlContext, WebsiteAuditCrawl);

                RegisterEvents();

                LogEvent(WebsiteAuditCrawl, "Crawling Website");

                Logger.Information("Starting website crawl for {RootUrl}", RootUri);
                // The second argument is true, so this crawl always schedules its URLs. In the URL
                // list process the same argument is computed from UrlListUrlsScheduled.
                var result = ProcessCrawlResult(_webPageCrawler.StartCrawl(RootUri, true, CancellationTokenSource), out var state);
                
                // Check if we need to mark other crawl sources as complete due to critical crawler issues
                if (HasMultipleCrawlSourcesConfigured())
                {
                    // The skip decision applies only when another source is configured. Without
                    // one, a failed or tiny crawl simply keeps its own state.
                    var shouldSkipOtherSources = false;
                    string skipReason = null;
                    
                    if (state == WebsiteAuditProgressState.Error)
                    {
                        shouldSkipOtherSources = true;
                        skipReason = "The web crawler encountered an error and was unable to complete the crawl successfully.";
                    }
                    else
                    {
                        // Check crawl count
                        var crawledCount = CrawledLog?.CrawlCount ?? 0;
                        if (crawledCount == 0)
                        {
                            Logger.Warning("Web crawler crawled 0 URLs - skipping other crawl sources for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                            shouldSkipOtherSources = true;
                            skipReason = "The web crawler did not successfully crawl any URLs. This typically indicates a problem accessing the start URL or the website itself.";
                        }
                        else if (crawledCount == 1)
                        {
                            Logger.Warning("Web crawler only crawled 1 URL - skipping other crawl sources for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                            shouldSkipOtherSources = true;
                            skipReason = "The web crawler only successfully crawled 1 URL. This typically indicates a problem with the start URL or website configuration that prevented the crawler from discovering additional pages.";
                        }
                    }
                    
                    if (shouldSkipOtherSources)
                    {
                        Logger.Information("Marking other crawl sources as Complete to skip them and allow post-processing");
                        // Marking these stages Complete makes them behave like finished stages;
                        // URL list ShouldRun, for instance, returns false when UrlList is already
                        // Complete.
                        WebsiteAuditCrawl.WebsiteAuditProgress.XmlSitemaps = WebsiteAuditProgressState.Complete;
                        WebsiteAuditCrawl.WebsiteAuditProgress.UrlList = WebsiteAuditProgressState.Complete;
                        WebsiteAuditCrawl.WebsiteAuditProgress.GoogleAnalytics = WebsiteAuditProgressState.Complete;
                        WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole = WebsiteAuditProgressState.Complete;
                        
                        // Set audit error
                        WebsiteAuditCrawl.Error = skipReason;
                        // The reason text set above becomes the audit's error, typed as Fatal.
                        WebsiteAuditCrawl.ErrorType = WebsiteAuditError.Fatal;
                        
                        // Override state to Complete so post-processing can run
                        state = WebsiteAuditProgressState.Complete;
                        
                        Logger.Information("Set audit error: {ErrorMessage}", skipReason);
                    }
                }
                
                // This may be the Complete override rather than the state the crawler reported.
                WebsiteAuditCrawl.WebsiteAuditProgress.Crawl = state;

                // Update stopped reason if crawl was stopped and we don't already have one
                if (string.IsNullOrEmpty(WebsiteAuditCrawl.StoppedReason) && 
                    !string.IsNullOrEmpty(result.ReasonStopped))
                {
                    // An existing stop reason is kept. Only an empty one is filled, with this
                    // stage's prefix.
                    WebsiteAuditCrawl.StoppedReason = "Website Crawler: " + result.ReasonStopped;
                }

                WebsiteAuditCrawl.Serialize();
                UpdateWebsiteCrawl();

                UnregisterEvents();

                Logger.Information("Crawl process completed successfully");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error occurred while crawling website for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            }
            finally
            {
                // Runs on success as well, after the events are detached.
                _webPageCrawler?.Stop();
            }

            Logger.Warning("Crawl process returning null result due to error or exception");
            return null;
        }

        /// <summary>
        /// UnregisterEvents detaches exactly this set of handlers.
        /// </summary>
        private void RegisterEvents()
        {
            _webPageCrawler.CrawlStarted += OnCrawlStarted;
            _webPageCrawler.PageCrawlDisallowed += OnPageCrawlDisallowed;
            _webPageCrawler.PageCrawlProcessing += OnPageCrawlProcessing;
            _webPageCrawler.RateLimitAttemptStateChanged += OnRateLimitAttemptStateChanged;
            _webPageCrawler.PageCrawlProcessed += OnPageCrawlProcessed;
            _webPageCrawler.PageCrawledSuccessfully += OnPageCrawlCompleted;
            _webPageCrawler.MaxCrawlDepthReached += MaxCrawlDepthReached;
        }

        /// <summary>
        /// Exposes the crawler's max-depth event through the base class's MaximumCrawlDepthReached
        /// flag.
        /// </summary>
        private void MaxCrawlDepthReached()
        {
            MaximumCrawlDepthReached = true;
        }

        private void UnregisterEvents()
        {
            // Guards against detaching when no crawler was created.
            if (_webPageCrawler == null)
            {
                return;
            }
            
            _webPageCrawler.CrawlStarted -= OnCrawlStarted;
            _webPageCrawler.PageCrawlDisallowed -= OnPageCrawlDisallowed;
            _webPageCrawler.PageCrawlProcessing -= OnPageCrawlProcessing;
            _webPageCrawler.RateLimitAttemptStateChanged -= OnRateLimitAttemptStateChanged;
            _webPageCrawler.PageCrawlProcessed -= OnPageCrawlProcessed;
            _webPageCrawler.PageCrawledSuccessfully -= OnPageCrawlCompleted;
            _webPageCrawler.MaxCrawlDepthReached -= MaxCrawlDepthReached;
        }

        private void OnCrawlStarted()
        {
            IsStarted = true;
        }

        /// <summary>
        /// Returns true as soon as any other source is configured. The URL list counts if the
        /// configuration or the audit settings enable it, or if pasted URLs are enabled. A Google
        /// source counts only with its flag on, its settings present and an account id above zero:
        /// with DoGoogleAnalyticsAudit true but GoogleAccountId 0, it does not count.
        /// </summary>
        private bool HasMultipleCrawlSourcesConfigured()
        {
            // Check if multiple crawl sources are configured beyond just website crawling
            if (WebsiteAuditorConfiguration.CrawlSitemaps)
            {
                return true;
            }
            
            if (WebsiteAuditorConfiguration.CrawlUrlList || 
                WebsiteAuditCrawl.Settings.CrawlUrlList || 
                WebsiteAuditCrawl.Settings.CrawlPastedUrls)
            {
                return true;
            }
            
            if (WebsiteAuditorConfiguration.DoGoogleAnalyticsAudit && 
                WebsiteAuditorConfiguration.GoogleAnalyticsSettings != null &&
                WebsiteAuditorConfiguration.GoogleAnalyticsSettings.GoogleAccountId > 0)
            {
                return true;
            }
            
            if (WebsiteAuditorConfiguration.DoGoogleSearchConsoleAudit && 
                WebsiteAuditorConfiguration.GoogleSearchConsoleSettings != null &&
                WebsiteAuditorConfiguration.GoogleSearchConsoleSettings.GoogleAccountId > 0)
            {
                return true;
            }
            
            return false;
        }
    }
}
