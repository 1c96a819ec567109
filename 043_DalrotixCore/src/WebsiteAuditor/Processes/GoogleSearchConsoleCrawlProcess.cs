/*
 * Runs the Google Search Console step of a website audit. ShouldRun decides whether the step runs:
 * it resolves the configured Google account and refreshes its access token. Crawl then marks
 * progress Running, hands the work to a GoogleSearchConsolePageCrawler and records the resulting
 * progress state and any stop reason on the audit crawl. The crawler reports back through events;
 * DataReceived stores each batch tagged with the audit crawl id and flags the matching URLs as
 * found in Search Console. Crawl uses the account that ShouldRun loaded, and progress and the
 * scheduled flag are persisted through UpdateWebsiteCrawl so a later run can skip or continue.
 */
using JetBrains.Annotations;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Google;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Google.GoogleSearchConsole.Commands;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    /// <summary>
    /// Represents a crawl process that connects to Google Search Console to get additional URL data.
    /// </summary>
    [PublicAPI]
    public class GoogleSearchConsoleCrawlProcess : BaseCrawlerProcess
    {
        /// <summary>
        /// The process name. It is referenced in both messaging and the work database.
        /// </summary>
        public const string ProcessDescription = "Google Search Console";

        /// <summary>
        /// Set by ShouldRun once the account is found, then handed to the page crawler in Crawl; it
        /// stays null until ShouldRun reaches the account query.
        /// </summary>
        private GoogleAccount _googleAccount = null;
        /// <summary>
        /// Created on each Crawl call and kept in a field so that Stop, called from outside, can
        /// stop the running crawler.
        /// </summary>
        private GoogleSearchConsolePageCrawler _googleSearchConsoleCrawler = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="GoogleSearchConsoleCrawlProcess"/> class.
        /// </summary>
        /// <param name="crawlerProcessOptions">The crawler process options.</param>
        public GoogleSearchConsoleCrawlProcess(CrawlerProcessOptions crawlerProcessOptions)
            : base(crawlerProcessOptions, ProcessDescription)
        {
        }

        /// <summary>
        /// Only logs; unlike Stop, it does not stop the page crawler.
        /// </summary>
        public override void Interrupt()
        {
            Logger.Information("Google Search Console crawl process interrupted");
        }

        protected override bool ShouldRun()
        {
            // Complete is set either by a finished crawl or by the skip branches below, so a step
            // marked there is never repeated.
            if (WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole == WebsiteAuditProgressState.Complete)
            {
                Logger.Information("Google Search Console progress already marked as Complete, skipping crawl");
                return false;
            }

            // A stopped audit skips this run without changing progress, so a resume runs it.
            if (HasStopped())
            {
                return false;
            }

            // An account id of 0 means this step is not configured.
            if (WebsiteAuditorConfiguration.GoogleSearchConsoleSettings.GoogleAccountId == 0)
            {
                Logger.Information("Google Search Console crawl should not run - GoogleAccountId is 0 for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
                // Persisting Complete here means later runs leave at the first check without
                // reading the settings again.
                WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole = WebsiteAuditProgressState.Complete;
                UpdateWebsiteCrawl();
                return false;
            }

            // Loads the account from the main database by the configured id.
            _googleAccount = MainDatabaseSession.Query(new GetGoogleAccountByIdQuery(WebsiteAuditorConfiguration.GoogleSearchConsoleSettings.GoogleAccountId));

            if (_googleAccount == null)
            {
                Logger.ForContext("GoogleAccountId", WebsiteAuditorConfiguration.GoogleSearchConsoleSettings.GoogleAccountId).Warning("Google Search Console Crawl - Should Run: false - _googleAccount is null");
                // A configured id with no matching account is handled like an unconfigured step:
                // marked Complete and not retried.
                WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole = WebsiteAuditProgressState.Complete;
                UpdateWebsiteCrawl();
                return false;
            }

            // If fetching credentials or refreshing the token throws, the method returns false
            // without touching progress, so a later run reaches this check again.
            try
            {
                var googleCredentialsClient = new GoogleCredentialsClient(Logger);
                GoogleCredentialsResponse credentials = googleCredentialsClient.GetGoogleCredentialsFromServer(_googleAccount);
                var client = new GoogleAuthenticationClient(credentials.GoogleCredentials, credentials.GoogleSheetsCredentials);

                client.RefreshAccessToken(_googleAccount);

                // The account is saved after the refresh call so that whatever the refresh changed
                // on it is persisted before crawling starts.
                MainDatabaseSession.ExecuteCommand(new UpdateGoogleAccountCommand(_googleAccount));
            }
            catch (Exception ex)
            {
                Logger.ForContext("GoogleAccountId", WebsiteAuditorConfiguration.GoogleSearchConsoleSettings.GoogleAccountId).Error(ex, "Google Search Console Crawl - Should Run: false - Error refreshing and updating access token");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the processed crawl result, or null when any step throws; the exception is
        /// logged and not rethrown.
        /// </summary>
        protected override CrawlResult Crawl()
        {
            Logger.Information("Starting Google Search Console crawl process");

            try
            {
                // Running is persisted before the crawler starts, so a run that fails part way is
                // not left looking Complete.
                WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole = WebsiteAuditProgressState.Running;
                UpdateWebsiteCrawl();

                _googleSearchConsoleCrawler = new GoogleSearchConsolePageCrawler(CrawlerProcessOptions, CrawlContext, WebsiteAuditCrawl, _googleAccount);
                // Handlers are attached before StartCrawl so events raised during the crawl reach
                // this process.
                RegisterEvents(_googleSearchConsoleCrawler);

                LogEvent(WebsiteAuditCrawl, $"Fetching to Google Search Console Data");
                // firstRun stays true until ScheduleUrlsComplete, or an empty DataReceived batch,
                // sets the flag; on a resumed audit it is false.
                var firstRun = !WebsiteAuditCrawl.GooogleSearchConsoleUrlsScheduled;
                // ProcessCrawlResult also yields the progress state to store for this step,
                // assigned just below.
                var crawlResult = ProcessCrawlResult(
                    _googleSearchConsoleCrawler.StartCrawl(RootUri, firstRun, CancellationTokenSource),
                    out var nextState);

                WebsiteAuditCrawl.WebsiteAuditProgress.GoogleSearchConsole = nextState;

                // Only the first stop reason is kept: a reason already set elsewhere is not
                // overwritten. With StoppedReason empty and ReasonStopped "X", it becomes "Google
                // Search Console: X".
                if (string.IsNullOrEmpty(WebsiteAuditCrawl.StoppedReason) && !string.IsNullOrEmpty(crawlResult.ReasonStopped))
                {
                    Logger.Warning("Crawl stopped with reason: {StoppedReason}", crawlResult.ReasonStopped);
                    WebsiteAuditCrawl.StoppedReason = $"Google Search Console: {crawlResult.ReasonStopped}";
                }

                // One save writes both the new progress state and any stop reason.
                UpdateWebsiteCrawl();

                // Handlers are removed only on the success path, after the final state has been
                // saved.
                UnregisterEvents(_googleSearchConsoleCrawler);

                Logger.Information("Google Search Console crawl process completed successfully");
                return crawlResult;
            }
            catch (Exception ex)
            {
                // Progress stays at whatever was last persisted, normally Running.
                Logger.Error(ex, "Error occurred while crawling Google Search Console URLs for crawl {WebsiteAuditCrawlId}", WebsiteAuditCrawl.Id);
            }
            finally
            {
                // Runs on both success and failure, so the page crawler is stopped whenever Crawl
                // returns.
                _googleSearchConsoleCrawler?.Stop();
            }

            return null;
        }

        /// <summary>
        /// Each subscription here has a matching removal in UnregisterEvents; a handler added to
        /// one must be added to the other.
        /// </summary>
        private void RegisterEvents(GoogleSearchConsolePageCrawler googleSearchConsolePageCrawler)
        {
            googleSearchConsolePageCrawler.PageCrawlDisallowed += OnPageCrawlDisallowed;
            googleSearchConsolePageCrawler.PageCrawledSuccessfully += OnPageCrawlCompleted;
            googleSearchConsolePageCrawler.PageCrawlProcessed += OnPageCrawlProcessed;
            googleSearchConsolePageCrawler.PageCrawlProcessing += OnPageCrawlProcessing;
            googleSearchConsolePageCrawler.RateLimitAttemptStateChanged += OnRateLimitAttemptStateChanged;
            googleSearchConsolePageCrawler.CrawlStarted += OnGoogleSearchConsoleCrawlerOnCrawlStarted;

            googleSearchConsolePageCrawler.DataReceived += DataReceived;

            googleSearchConsolePageCrawler.ScheduleUrlsComplete += ScheduleUrlsComplete;
        }

        private void UnregisterEvents(GoogleSearchConsolePageCrawler googleSearchConsolePageCrawler)
        {
            googleSearchConsolePageCrawler.PageCrawlDisallowed -= OnPageCrawlDisallowed;
            googleSearchConsolePageCrawler.PageCrawledSuccessfully -= OnPageCrawlCompleted;
            googleSearchConsolePageCrawler.PageCrawlProcessed -= OnPageCrawlProcessed;
            googleSearchConsolePageCrawler.PageCrawlProcessing -= OnPageCrawlProcessing;
            googleSearchConsolePageCrawler.RateLimitAttemptStateChanged -= OnRateLimitAttemptStateChanged;
            googleSearchConsolePageCrawler.CrawlStarted -= OnGoogleSearchConsoleCrawlerOnCrawlStarted;

            googleSearchConsolePageCrawler.DataReceived -= DataReceived;

            googleSearchConsolePageCrawler.ScheduleUrlsComplete -= ScheduleUrlsComplete;
        }

        private void OnGoogleSearchConsoleCrawlerOnCrawlStarted()
        {
            Logger.Information("Google Search Console crawl started");
            LogEvent(WebsiteAuditCrawl, "Crawling Google Search Console URLs");
        }

        /// <summary>
        /// Persisting the flag means a resumed audit passes firstRun as false and does not schedule
        /// the URLs again.
        /// </summary>
        private void ScheduleUrlsComplete()
        {
            Logger.Information("URL scheduling completed for Google Search Console");
            WebsiteAuditCrawl.GooogleSearchConsoleUrlsScheduled = true;
            UpdateWebsiteCrawl();
        }

        private void DataReceived(List<GoogleSearchConsoleData> gaUrlData)
        {
            // An empty batch is taken to mean scheduling is finished and sets the same flag as
            // ScheduleUrlsComplete.
            if (!gaUrlData.HasItems())
            {
                Logger.Information("No data received, marking URL scheduling as complete");
                WebsiteAuditCrawl.GooogleSearchConsoleUrlsScheduled = true;
                UpdateWebsiteCrawl();
                return;
            }

            Logger.Information("Processing {DataCount} Google Search Console data items", gaUrlData.Count);
            LogEvent(WebsiteAuditCrawl, $"Saving Google Search Console Data");

            // Each row is stamped with this audit crawl's id before the insert so the stored data
            // belongs to this audit.
            for (var i = 0; i < gaUrlData.Count; i++)
            {
                gaUrlData[i].WebsiteAuditCrawlId = WebsiteAuditCrawl.Id;
            }

            ProcessDatabaseSession.ExecuteCommand(new InsertGoogleSearchConsoleDataCommand(gaUrlData));

            LogEvent(WebsiteAuditCrawl, "Updating URLs found in Google Search Console");

            // Duplicate hashes are collapsed before the update; rows with hashes A, A and B give
            // the list [A, B].
            var distinctUrlHashes = gaUrlData.DistinctBy(d => d.UrlHash).Select(d => d.UrlHash).ToList();
            ProcessDatabaseSession.ExecuteCommand(new UpdateFoundInGoogleSearchConsoleCommand(distinctUrlHashes));

            // Kinda rough and ready memory cleanup, but it works
            distinctUrlHashes.Clear();
            distinctUrlHashes = null;

            // Clearing gaUrlData empties the list object the crawler passed in, not just this
            // reference, so any later read of that batch by the crawler sees it empty.
            gaUrlData.Clear();
            gaUrlData = null;
        }

        /// <summary>
        /// Stops the page crawler first, then the base process; the null check covers a Stop before
        /// Crawl has created the crawler.
        /// </summary>
        public override void Stop()
        {
            Logger.Information("Stopping Google Search Console crawl process");

            _googleSearchConsoleCrawler?.Stop();
            base.Stop();
        }
    }
}
