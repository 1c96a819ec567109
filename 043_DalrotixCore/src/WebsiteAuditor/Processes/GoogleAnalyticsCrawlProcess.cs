/*
 * Runs the Google Analytics stage of a website audit as a crawler process. ShouldRun skips the
 * stage when its progress is already Complete. Otherwise it loads the configured Google account,
 * refreshes the account's access token and saves the account. Crawl reads that account, builds a
 * GoogleAnalyticsPageCrawler, subscribes handlers to its events and starts it from the root URI,
 * then stores the resulting progress state and any stop reason on the audit crawl. The data
 * handlers stamp each batch with the audit crawl id, insert it through the process database
 * session and set the scheduled flag. That flag decides whether the next Crawl counts as a first
 * run.
 */
using JetBrains.Annotations;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Google;
using Dalrotix.Core.Google.GoogleAnalytics;
using Dalrotix.Core.Google.GoogleAnalytics.Commands;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    /// <summary>
    /// Represents a crawl process that connects to Google Analytics to get additional URL data.
    /// </summary>
    [PublicAPI]
    public class GoogleAnalyticsCrawlProcess : BaseCrawlerProcess
    {
        /// <summary>
        /// The process name. It is referenced in both messaging and the work database.
        /// </summary>
        public const string ProcessDescription = "Google Analytics";

        /// <summary>
        /// Assigned in ShouldRun and handed to the page crawler in Crawl, so Crawl depends on
        /// ShouldRun having run first and found an account.
        /// </summary>
        private GoogleAccount _googleAccount = null;
        /// <summary>
        /// Created anew on each Crawl and kept in a field so that Stop, which can arrive while
        /// Crawl is running, can reach it; it is null until Crawl creates it.
        /// </summary>
        private GoogleAnalyticsPageCrawler _googleAnalyticsCrawler = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="GoogleAnalyticsCrawlProcess"/> class.
        /// </summary>
        /// <param name="crawlerProcessOptions">The crawler process options.</param>
        public GoogleAnalyticsCrawlProcess(CrawlerProcessOptions crawlerProcessOptions)
            : base(crawlerProcessOptions, ProcessDescription)
        {
        }

        /// <summary>
        /// Only logs; unlike Stop, it does not stop the page crawler.
        /// </summary>
        public override void Interrupt()
        {
            Logger.Information("Interrupt request received for Google Analytics crawl process");
        }

        /// <summary>
        /// If we should not run the crawl for any reason, perform actions here and return false.
        /// </summary>
        /// <returns>Whether we are able to start the crawl</returns>
        protected override bool ShouldRun()
        {
            // A Complete state is taken to mean an earlier run finished this stage, so nothing is
            // loaded or saved.
            if (WebsiteAuditCrawl.WebsiteAuditProgress.GoogleAnalytics == WebsiteAuditProgressState.Complete)
            {
                Logger.Information("Google Analytics progress already marked as Complete, skipping crawl");
                return false;
            }

            _googleAccount = MainDatabaseSession.Query(new GetGoogleAccountByIdQuery(WebsiteAuditorConfiguration.GoogleAnalyticsSettings.GoogleAccountId));

            // With no account, the stage is marked Complete and saved, so later runs leave at the
            // first check instead of repeating the lookup.
            if (_googleAccount == null)
            {
                Logger.ForContext("GoogleAccountId", WebsiteAuditorConfiguration.GoogleAnalyticsSettings.GoogleAccountId).Warning("Google Analytics crawl should not run - the Google account is null");
                WebsiteAuditCrawl.WebsiteAuditProgress.GoogleAnalytics = WebsiteAuditProgressState.Complete;
                UpdateWebsiteCrawl();
                return false;
            }

            // On failure this returns false without changing the stored progress, so the Complete
            // check does not skip the stage on a later run.
            try
            {
                var googleCredentialsClient = new GoogleCredentialsClient(Logger);
                GoogleCredentialsResponse credentials = googleCredentialsClient.GetGoogleCredentialsFromServer(_googleAccount);
                var client = new GoogleAuthenticationClient(credentials.GoogleCredentials, credentials.GoogleSheetsCredentials);

                client.RefreshAccessToken(_googleAccount);

                // Writes the account back through the main database session once
                // RefreshAccessToken has been called on it, before any data is fetched.
                MainDatabaseSession.ExecuteCommand(new UpdateGoogleAccountCommand(_googleAccount));
                Logger.Information("Successfully refreshed Google account access token");
            }
            catch (Exception ex)
            {
                Logger.ForContext("GoogleAccountId", WebsiteAuditorConfiguration.GoogleAnalyticsSettings.GoogleAccountId).Error(ex, "Google Analytics crawl should not run - error refreshing and updating the refresh token");
                return false;
            }

            Logger.Information("Google Analytics crawl process should run - returning true");
            return true;
        }

        /// <summary>
        /// Performs the crawl and saves the results.
        /// </summary>
        protected override CrawlResult Crawl()
        {
            Logger.Information("Starting Google Analytics crawl process");

            try
            {
                // Running is saved before fetching starts, so the stored progress shows this stage
                // as in progress for as long as it runs.
                WebsiteAuditCrawl.WebsiteAuditProgress.GoogleAnalytics = WebsiteAuditProgressState.Running;
                UpdateWebsiteCrawl();

                var doFrontEnd = WebsiteAuditorConfiguration.DoFrontEndAudit;

                _googleAnalyticsCrawler = new GoogleAnalyticsPageCrawler(CrawlerProcessOptions, CrawlContext, WebsiteAuditCrawl, _googleAccount, doFrontEnd);

                RegisterEvents(_googleAnalyticsCrawler);

                LogEvent(WebsiteAuditCrawl, $"Fetching Google Analytics Data");

                // GooogleAnalyticsUrlsScheduled is set by the event handlers. When a previous run
                // has already set it, for example before a restart, firstRun is false.
                var firstRun = !WebsiteAuditCrawl.GooogleAnalyticsUrlsScheduled;
                // ProcessCrawlResult, from the base class, turns the page crawler's result into
                // the CrawlResult returned here and into the next progress state through the out
                // parameter.
                var crawlResult = ProcessCrawlResult(
                    _googleAnalyticsCrawler.StartCrawl(RootUri, firstRun, CancellationTokenSource),
                    out WebsiteAuditProgressState nextState);

                WebsiteAuditCrawl.WebsiteAuditProgress.GoogleAnalytics = nextState;

                // Only the first stop reason is kept. A reason that is already set is not
                // overwritten, and a new one gets the stage prefix, for example "Google Analytics:
                // " followed by the crawler's reason.
                if (string.IsNullOrEmpty(WebsiteAuditCrawl.StoppedReason) && !string.IsNullOrEmpty(crawlResult.ReasonStopped))
                {
                    WebsiteAuditCrawl.StoppedReason = $"Google Analytics: {crawlResult.ReasonStopped}";
                    Logger.Information("Crawl stopped with reason: {ReasonStopped}", crawlResult.ReasonStopped);
                }

                // Saves the new progress state and any stop reason in one update.
                UpdateWebsiteCrawl();

                // Handlers are detached here only when the crawl returns normally.
                UnregisterEvents(_googleAnalyticsCrawler);

                Logger.Information("Google Analytics crawl completed successfully");
                return crawlResult;
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown. Control reaches the null return below,
                // and progress keeps the last saved state, such as Running.
                Logger.Error(ex, "Error occurred while crawling Google Analytics URLs for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            }
            finally
            {
                // Runs whether Crawl ends normally or with an exception, so the page crawler is
                // always stopped on leaving; the null check covers an exception thrown before the
                // crawler was created.
                _googleAnalyticsCrawler?.Stop();
            }

            Logger.Warning("Google Analytics crawl process returning null result for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            return null;
        }

        /// <summary>
        /// Attaches the base class page handlers and this class's data handlers. UnregisterEvents
        /// must list the same nine pairs so that every handler added here is also removed.
        /// </summary>
        private void RegisterEvents(GoogleAnalyticsPageCrawler googleAnalyticsPageCrawler)
        {
            googleAnalyticsPageCrawler.PageCrawlDisallowed += OnPageCrawlDisallowed;
            googleAnalyticsPageCrawler.PageCrawledSuccessfully += OnPageCrawlCompleted;
            googleAnalyticsPageCrawler.PageCrawlProcessing += OnPageCrawlProcessing;
            googleAnalyticsPageCrawler.RateLimitAttemptStateChanged += OnRateLimitAttemptStateChanged;
            googleAnalyticsPageCrawler.PageCrawlProcessed += OnPageCrawlProcessed;
            googleAnalyticsPageCrawler.CrawlStarted += OnGoogleAnalyticsCrawlerOnCrawlStarted;

            googleAnalyticsPageCrawler.DataReceived += DataReceived;
            googleAnalyticsPageCrawler.SpeedDataReceived += SpeedDataReceived;

            googleAnalyticsPageCrawler.ScheduleUrlsComplete += ScheduleUrlsComplete;
        }

        private void UnregisterEvents(GoogleAnalyticsPageCrawler googleAnalyticsPageCrawler)
        {
            googleAnalyticsPageCrawler.PageCrawlDisallowed -= OnPageCrawlDisallowed;
            googleAnalyticsPageCrawler.PageCrawledSuccessfully -= OnPageCrawlCompleted;
            googleAnalyticsPageCrawler.PageCrawlProcessing -= OnPageCrawlProcessing;
            googleAnalyticsPageCrawler.RateLimitAttemptStateChanged -= OnRateLimitAttemptStateChanged;
            googleAnalyticsPageCrawler.PageCrawlProcessed -= OnPageCrawlProcessed;
            googleAnalyticsPageCrawler.CrawlStarted -= OnGoogleAnalyticsCrawlerOnCrawlStarted;

            googleAnalyticsPageCrawler.DataReceived -= DataReceived;
            googleAnalyticsPageCrawler.SpeedDataReceived -= SpeedDataReceived;

            googleAnalyticsPageCrawler.ScheduleUrlsComplete -= ScheduleUrlsComplete;
        }

        private void OnGoogleAnalyticsCrawlerOnCrawlStarted()
        {
            Logger.Information("Google Analytics crawler started");
            LogEvent(WebsiteAuditCrawl, "Crawling Google Analytics URLs");
        }

        /// <summary>
        /// Saving the flag here makes the next Crawl pass firstRun as false.
        /// </summary>
        private void ScheduleUrlsComplete()
        {
            Logger.Information("Google Analytics URL scheduling completed");
            WebsiteAuditCrawl.GooogleAnalyticsUrlsScheduled = true;
            UpdateWebsiteCrawl();
        }

        /// <summary>
        /// An empty batch only sets the scheduled flag. A batch with items is stamped with the
        /// audit crawl id so its rows belong to this crawl, then inserted, then the flag is set.
        /// </summary>
        private void SpeedDataReceived(List<GaSpeedData> gaSpeedData, int total, int received, decimal completion)
        {
            if (!gaSpeedData.HasItems())
            {
                Logger.Information("No speed data items received, marking URLs as scheduled");
                WebsiteAuditCrawl.GooogleAnalyticsUrlsScheduled = true;
                UpdateWebsiteCrawl();
                return;
            }

            Logger.Information("Processing {Count} speed data items", gaSpeedData.Count);
            LogEvent(WebsiteAuditCrawl, "Saving Google Analytics Page Speed Data");

            for (var i = 0; i < gaSpeedData.Count; i++)
            {
                gaSpeedData[i].WebsiteAuditCrawlId = WebsiteAuditCrawl.Id;
            }

            ProcessDatabaseSession.ExecuteCommand(new InsertGaSiteSpeedDataCommand(gaSpeedData));

            WebsiteAuditCrawl.GooogleAnalyticsUrlsScheduled = true;
            UpdateWebsiteCrawl();
        }

        /// <summary>
        /// Handles URL data the same way as the speed handler, and also passes the batch's URL
        /// hashes to the found-in-Google-Analytics update.
        /// </summary>
        private void DataReceived(List<GaUrlData> gaUrlData, int total, int received, decimal completion)
        {
            if (!gaUrlData.HasItems())
            {
                Logger.Information("No URL data items received, marking URLs as scheduled");
                WebsiteAuditCrawl.GooogleAnalyticsUrlsScheduled = true;
                UpdateWebsiteCrawl();
                return;
            }

            Logger.Information("Processing {Count} URL data items", gaUrlData.Count);
            LogEvent(WebsiteAuditCrawl, $"Saving Google Analytics Data");

            for (var i = 0; i < gaUrlData.Count; i++)
            {
                gaUrlData[i].WebsiteAuditCrawlId = WebsiteAuditCrawl.Id;
            }

            ProcessDatabaseSession.ExecuteCommand(new InsertGaUrlDataCommand(gaUrlData));

            // Takes one hash per received record, in record order.
            var distinctUrlHashes = gaUrlData.Select(d => d.UrlHash).ToList();
            ProcessDatabaseSession.ExecuteCommand(new UpdateFoundInGoogleAnalyticsCommand(distinctUrlHashes));

            // List.Clear acts on the instance the crawler passed in, so the caller's list is
            // emptied too; nulling the locals only drops this method's references.
            distinctUrlHashes.Clear();
            distinctUrlHashes = null;

            gaUrlData.Clear();
            gaUrlData = null;

            // Every batch, with items or empty, ends by setting and saving the scheduled flag.
            WebsiteAuditCrawl.GooogleAnalyticsUrlsScheduled = true;
            UpdateWebsiteCrawl();
        }

        /// <summary>
        /// Stops the page crawler, if Crawl has created one, before the base stop; this can be
        /// called while Crawl is running.
        /// </summary>
        public override void Stop()
        {
            Logger.Information("Stop request received for Google Analytics crawl process");
            _googleAnalyticsCrawler?.Stop();
            base.Stop();
        }
    }
}
