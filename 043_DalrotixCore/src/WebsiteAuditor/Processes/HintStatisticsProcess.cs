/*
 * Runs the report-stage step that processes hint statistics for a website audit crawl. Process
 * stores the crawl and its log, writes a status message to the log, syncs the crawl count and
 * clears the scheduler, then replaces the message with an error if no crawl was given.
 * GetProgressState and GetCrawledLog return the stored log. UpdateWebsiteCrawl saves the stored
 * crawl through the main database session, so Process must run before either is useful.
 */
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Processing;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Cookies;

namespace Dalrotix.Core.WebsiteAuditor.Processes
{
    internal class HintStatisticsProcess : InlineProcess
    {
        private readonly Application _application;
        private readonly ChromeClient _chromeClient;
        private readonly IWebsiteAuditorConfiguration _configuration;
        private readonly WebsiteAuditorCrawlerScheduler _scheduler;

        /// <summary>
        /// Set only by Process, so progress queries return null until it has run.
        /// </summary>
        private CrawledLog _crawledLog;
        private WebsiteAuditCrawl _websiteAuditCrawl;

        public HintStatisticsProcess(Application application, ChromeClient chromeClient, IWebsiteAuditorConfiguration configuration, WebsiteAuditorCrawlerScheduler scheduler, ILogger auditLogger)
            : base("Processing Audit Data", auditLogger)
        {
            _application = application;
            _chromeClient = chromeClient;
            _configuration = configuration;
            _scheduler = scheduler;

            ProcessType = ProcessType.Report;
        }

        /// <summary>
        /// The crawled log is stored, so progress queries return it.
        /// </summary>
        public override void Process(WebsiteAuditCrawl websiteAuditCrawl, CrawledLog crawledLog, CookieInfoJar cookieInfoJar)
        {
            // Both values are stored before the null check, so a null crawl is still recorded and
            // returned by later calls.
            _websiteAuditCrawl = websiteAuditCrawl;
            _crawledLog = crawledLog;

            crawledLog.Log = "Processing Hint Statistics";
            crawledLog.SyncCrawlCount();

            // The null-conditional lets a process built without a scheduler skip clearing.
            _scheduler?.Clear();

            // The status text and count sync have already happened, so on null the log ends up
            // showing the error message.
            if (_websiteAuditCrawl == null)
            {
                crawledLog.Log = "Error Processing Hint Statistics";
                return;
            }
        }

        /// <summary>
        /// Only the message reaches the log, tagged with the stored crawl.
        /// </summary>
        private void SendProcessUpdateMessage(string message, int completion, int processed, int total)
        {
            Log(_websiteAuditCrawl, message);
        }

        public override void Interrupt()
        {
        }

        public override object GetProgressState()
        {
            return _crawledLog;
        }

        public override void Cancel()
        {
            ProcessScheduler.Cancel();
        }

        public override void Dispose()
        {
        }

        public override IProcessScheduler GetProcessScheduler()
        {
            return DefaultProcessScheduler(27);
        }

        public void UpdateWebsiteCrawl()
        {
            // Saves whichever crawl the last Process call stored, which may be null.
            MainDatabaseSession.Execute(new UpdateWebsiteAuditCrawlCommand(_websiteAuditCrawl));
        }

        public override CrawledLog GetCrawledLog()
        {
            return _crawledLog;
        }
    }
}
