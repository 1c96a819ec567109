/*
 * Runs a scheduled website crawl: a subclass's ScheduleUrls seeds the scheduler, Crawl prepares
 * cookies, URL lookups, cancellation and a timeout, and CrawlScheduledUrls processes the first
 * page inline before a loop hands each further page to a task limited by a semaphore and an
 * optional rate gate. CrawlThePage picks a full, rendered or status-only request per page, and
 * ProcessCrawledPage handles redirects, network errors, noindex and retries. SchedulePageLinks
 * filters discovered links and resources through ShouldSchedulePageLink and feeds them back to the
 * scheduler. Stop signals are flags on the shared CrawlContext that PostProcessPageChecks turns
 * into _crawlStopReported, which the loop polls.
 */
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Common.Extensions;
using Dalrotix.Core;
using Dalrotix.Core.Blocking;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Configuration;
using Dalrotix.Core.Content;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.Logging;
using Dalrotix.Core.Threading;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using Timer = System.Timers.Timer;

namespace Dalrotix.Core.Crawler
{
    /// <summary>
    /// Subclasses only have to supply ScheduleUrls. The protected helpers (ProcessPage,
    /// ShouldSchedulePageLink, ShouldCrawlPage, the Fire* methods) let them run the same scheduling
    /// and completion rules while seeding the scheduler.
    /// </summary>
    internal abstract class ScheduledCrawler : IWebCrawler
    {
        /// <summary>
        /// Built by casting the numeric code so it can be compared with response status codes. A
        /// 429 from the site being audited stops the whole crawl, while a 429 from an external host
        /// only blocks that host.
        /// </summary>
        private const HttpStatusCode TooManyRequests = (HttpStatusCode)429;

        /// <summary>
        /// Built around _rootDomainUri, so InitRootHost has to run before it. It is also passed to
        /// the Chrome requester and the decision maker, and ExcludeUri consults it, except during a
        /// front-end audit.
        /// </summary>
        private readonly ExternalUrlExclusionHandler _externalUrlExclusionHandler;

        /// <summary>
        /// Consulted by ExcludeUri to drop external tracking URLs from scheduling. It is also
        /// handed to the Chrome page requester.
        /// </summary>
        private readonly ThirdPartyTrackingDecisionMaker _thirdPartyTrackingDecisionMaker;

        /// <summary>
        /// Set only by Stop. The crawl loop, CrawlPageToCrawl and ProcessPage check it, so no new
        /// request or processing starts once it is set. Requests already in flight still finish.
        /// </summary>
        private bool _isStopped;
        
        /// <summary>
        /// Stays null when the configuration has no Tld, because InitRootHost returns early in that
        /// case.
        /// </summary>
        private Uri _rootDomainUri;

        private string _rootDomain;

        /// <summary>
        /// Latched to true by ShouldCrawlPage the first time a decision reports MaximumUrlsReached.
        /// From then on every ShouldCrawlPage call returns false for the rest of this instance's
        /// life, because nothing resets it.
        /// </summary>
        private bool _maximumPagesToCrawlLimitReached;

        private bool _checkCompleteStatus;

        /// <summary>
        /// False while the dispatch loop runs and set to true in its finally block, before the
        /// semaphore and rate gate are disposed. Page tasks that finish later see it and skip
        /// releasing or waiting on those disposed objects.
        /// </summary>
        private bool _stopped;
        
        protected bool _sitemapCrawlComplete;

        /// <summary>
        /// Main exit flag of the dispatch loop. It is set when a stop has been reported or when the
        /// idle completion checks run out. Crawl resets it to false at the start of each call.
        /// </summary>
        protected bool _crawlComplete;

        /// <summary>
        /// Set by CheckForHardStopRequest or CheckForStopRequest. Once it is true, the loop takes
        /// no more pages and marks the crawl complete.
        /// </summary>
        protected bool _crawlStopReported;

        /// <summary>
        /// Ensures that a cancellation sets the reason and requests a hard stop only once per
        /// crawl, even though PostProcessPageChecks runs before every page.
        /// </summary>
        protected bool _crawlCancellationReported;

        /// <summary>
        /// Created only when CrawlTimeoutSeconds is positive. Crawl stops and disposes it after the
        /// run.
        /// </summary>
        protected Timer _timeoutTimer;
        
        protected CrawlResult _crawlResult;

        protected CrawlContext _crawlContext;

        /// <summary>
        /// Created in the constructor and disposed and nulled at the end of Crawl. Nothing
        /// recreates it, so it is null for any later Crawl on the same instance.
        /// </summary>
        protected IThreadManager _threadManager;

        /// <summary>
        /// Also placed on _crawlContext.Scheduler. Both the loop and the link scheduling add to and
        /// read from this one queue, and it tracks crawled and processed URL hashes.
        /// </summary>
        protected IScheduler _scheduler;

        /// <summary>
        /// When zero, each scheduled link gets its parent's depth plus one. Otherwise every
        /// scheduled link and redirect gets this fixed value, and the value is also passed to
        /// GetNext.
        /// </summary>
        protected readonly int _crawlDepth;

        protected IPageRequester _pageRequester;

        protected IHyperLinkParser _hyperLinkParser;

        protected ICrawlDecisionMaker _crawlDecisionMaker;

        /// <summary>
        /// Static, so each constructor call rebuilds the set shared by all instances. CrawlThePage
        /// uses it as the fallback check after _htmlFileExtensions.
        /// </summary>
        private static HashSet<string> _nonDownloadbleFileExtensions;

        /// <summary>
        /// Extensions that always count as pages, checked first. As a result, a URL such as
        /// /index.php is fully requested even though other rules might otherwise treat it as a
        /// file.
        /// </summary>
        private static HashSet<string> _htmlFileExtensions;

        private readonly WebsiteAuditCrawl _websiteAuditCrawl;

        /// <summary>
        /// Called by CrawlScheduledUrls only when Crawl was asked to schedule URLs. A true result
        /// fires ScheduleUrlsComplete before the first page is crawled.
        /// </summary>
        protected abstract bool ScheduleUrls();

        protected WebsiteAuditCrawl WebsiteAuditCrawl
        {
            get { return _websiteAuditCrawl; }
        }

        /// <summary>
        /// ShouldCrawlPage may set it to null when the root is disallowed and
        /// IgnoreRobotsDotTextIfRootDisallowed is on. After that, internal pages skip robots checks
        /// for the rest of the instance's life.
        /// </summary>
        protected SchedulerRobotsDotText _robotsDotText;

        /// <summary>
        /// Rebuilt on each Crawl from IncludeUrls. A non-root path that does not match it is not
        /// scheduled.
        /// </summary>
        protected UrlDirective _includedUrlsLookup;

        /// <summary>
        /// Rebuilt on each Crawl from ExcludedUrls. It is checked before the include lookup, so an
        /// exclude match always wins.
        /// </summary>
        protected UrlDirective _excludedUrlsLookup;

        /// <summary>
        /// Keys are lowercased parameter names with any '=' removed, and the byte values are
        /// unused. The lookup stays empty when ShouldCrawlParameters is true, and in that case
        /// ShouldCrawlParameterizedUrl never reads it.
        /// </summary>
        protected IDictionary<string, byte> _parametersLookup;

        /// <summary>
        /// A live view of the scheduler's set of crawled URL hashes, not a copy.
        /// </summary>
        public ConcurrentHashSet<long> CrawledUrls
        {
            get { return _scheduler.CrawledUrls; }
        }

        public IThreadManager ThreadManager
        {
            get
            {
                return _threadManager;
            }
        }
        /// <summary>
        /// Crawl points it at the context's token source, which may have been replaced by the
        /// caller's source or by a fresh one. The loop reads this property to detect cancellation.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; set; }

        public ILogger Logger { get; private set; }

        public Settings Settings
        {
            get
            {
                return _settings;
            }
        }

        /// <summary>
        /// Assigned only when the configuration asks for the browser crawler. Otherwise it keeps
        /// the enum's default value.
        /// </summary>
        public CrawlerType CrawlerType { get; private set; }

        public bool MaximumPagesToCrawlLimitReached
        {
            get { return _maximumPagesToCrawlLimitReached; }
        }
        
        /// <summary>
        /// Shared across page tasks and used only by ShuffleParsedLinksIfSampleCrawl.
        /// </summary>
        private readonly Random _shuffleRandom = new Random();
        
        /// <summary>
        /// Counts the half-second idle sleeps in the dispatch loop. Every page task resets it to
        /// zero when it starts, so only a continuous stretch with no new page task can end the
        /// crawl.
        /// </summary>
        private int _completionChecks = 0;

        /// <summary>
        /// Counts the HTML pages considered for web-vitals render waits. CrawlThePage uses it to
        /// sample one page in WebVitalsSample.
        /// </summary>
        private int _webVitalUrls = 0;

        /// <summary>
        /// Maps crawl depth to the number of sample-crawl links already accepted at that depth.
        /// Only TryAddUrlToSampleCrawlLog reads or changes it.
        /// </summary>
        private readonly ConcurrentDictionary<int, int> _sampleCrawlLog;

        /// <summary>
        /// Builds the collaborators in a required order. InitRootHost comes before the exclusion
        /// handler, which needs _rootDomainUri. The handler comes before the Chrome requester,
        /// which receives it. The scheduler is placed on the context before the thread manager is
        /// created.
        /// </summary>
        protected ScheduledCrawler(CrawlContext crawlContext, WebsiteAuditCrawl websiteAuditCrawl, ChromeClient chromeClient, ILogger logger, IWebsiteAuditorConfiguration crawlConfiguration, SchedulerRobotsDotText robotsDotText, IScheduler scheduler, int crawlDepth, Settings settings, ICrawlDecisionMaker crawlDecisionMaker = null)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }

            Logger = logger;

            _settings = settings;

            // A caller-supplied context keeps its own CrawlConfiguration. The crawlConfiguration
            // argument is attached only to a newly created context, but it still drives the
            // crawler type and resource-analysis choices below.
            if (crawlContext != null)
            {
                _crawlContext = crawlContext;
            }
            else
            {
                _crawlContext = new CrawlContext();
                _crawlContext.CrawlConfiguration = crawlConfiguration;
            }

            _websiteAuditCrawl = websiteAuditCrawl;
            _robotsDotText = robotsDotText;
            _scheduler = scheduler;
            _crawlDepth = crawlDepth;
            _sampleCrawlLog = new ConcurrentDictionary<int, int>();
            
            InitRootHost();
            // Reads the context's configuration. That is the crawlConfiguration argument only when
            // no context was passed in.
            _urlRewriter = new UrlRewriter(_crawlContext.CrawlConfiguration);
            
            _externalUrlExclusionHandler = new ExternalUrlExclusionHandler(_rootDomainUri);
            _externalUrlExclusionHandler.Load(settings);

            var tldLookup = new TldLookup();

            _thirdPartyTrackingDecisionMaker = new ThirdPartyTrackingDecisionMaker(tldLookup, crawlConfiguration);
            
            // The requester type is decided by the argument's CrawlerType, not by the context's
            // configuration.
            if (crawlConfiguration.CrawlerType == CrawlerType.Browser)
            {
                CrawlerType = CrawlerType.Browser;

                // Recursive AMP Crawl
                if (crawlDepth == 800000000)
                {
                    // Changes the ChromeSettings object held by the context's configuration.
                    // Everything that reads that configuration object afterwards sees the shorter
                    // render timeout.
                    _crawlContext.CrawlConfiguration.ChromeSettings.RenderTimeout = 5;
                }

                // The Chrome requester takes the token source held by the context at construction
                // time.
                _pageRequester = new ChromePageRequester(chromeClient, _crawlContext.CrawlConfiguration, _crawlContext.CancellationTokenSource, _externalUrlExclusionHandler, _thirdPartyTrackingDecisionMaker);
            }
            else
            {
                _pageRequester = new PageRequester(_crawlContext.CrawlConfiguration, _crawlContext.CancellationTokenSource);
            }

            // Both branches build the same link parser. The branch only sets
            // DownloadableContentTypes: HTML only, or HTML plus CSS and JavaScript when resource
            // analysis is on.
            if (!crawlConfiguration.ResourceAnalysis)
            {
                _hyperLinkParser = new FullHyperlinkParser(_urlRewriter, crawlConfiguration, Logger);
                _crawlContext.CrawlConfiguration.DownloadableContentTypes = "html";
            }
            else
            {
                _hyperLinkParser = new FullHyperlinkParser(_urlRewriter, crawlConfiguration, Logger);
                _crawlContext.CrawlConfiguration.DownloadableContentTypes = "html,css,javascript";
            }

            InitNonDownloadbleFileExtensions();
            InitHtmlFileExtensions();
            
            // Puts the scheduler on the context before any request is made, so everything given
            // the context can reach it.
            _crawlContext.Scheduler = _scheduler;

            InitThreadManager(chromeClient);
        }

        private bool _scheduleUrls;
        
        /// <summary>
        /// Only raises a flag. The loop notices it on its next pass, and running page tasks finish
        /// their request but skip processing.
        /// </summary>
        public void Stop()
        {
            _isStopped = true;
        }

        public CrawlResult Crawl(Uri uri, bool scheduleUrls)
        {
            return Crawl(uri, scheduleUrls, null);
        }

        /// <summary>
        /// Sets up the per-run state, runs CrawlScheduledUrls, and always returns a result.
        /// OperationCanceledException and InvalidOperationException end the crawl quietly. Any
        /// other exception is recorded as the stop reason and logged.
        /// </summary>
        public CrawlResult Crawl(Uri uri, bool scheduleUrls, CancellationTokenSource cancellationTokenSource)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            _scheduleUrls = scheduleUrls;

            // When the caller passes no token source, the context keeps the one it already has.
            if (cancellationTokenSource != null)
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    // An already-cancelled source is swapped for a fresh one, so a cancellation
                    // left over from an earlier run does not end this crawl at once.
                    cancellationTokenSource = new CancellationTokenSource();
                }

                _crawlContext.CancellationTokenSource = cancellationTokenSource;
            }

            CancellationTokenSource = _crawlContext.CancellationTokenSource;

            // A new decision maker for each run, so external-host error and block tallies never
            // carry over between runs. It is cleared again after the crawl.
            _crawlDecisionMaker = new CrawlDecisionMaker(_crawlContext.CrawlConfiguration, _robotsDotText, _externalUrlExclusionHandler);
            
            _crawlContext.RootUri = uri;

            // With cookies disabled, any cookies stored for this host are deleted so no earlier
            // session leaks into the audit.
            if (!_crawlContext.CrawlConfiguration.EnableCookies)
            {
                CookieJar.DeleteCookies(uri);
            }

            // Add cookie
            if (_crawlContext.CrawlConfiguration.EnableCookies && _crawlContext.CrawlConfiguration.CustomHeaders.HasItems())
            {
                // Takes the value of the first custom header named Cookie, matched
                // case-insensitively, and reads its name=value pairs.
                var cookieHeader = _crawlContext.CrawlConfiguration.CustomHeaders.FirstOrDefault(h => string.Equals(h.Name, "Cookie", StringComparison.OrdinalIgnoreCase))?.Value;
                
                var cookieValues = cookieHeader?.Split(new []{';'}, StringSplitOptions.RemoveEmptyEntries);

                if (cookieValues != null && cookieValues.Length > 0)
                {
                    for (var i = 0; i < cookieValues.Length; i++)
                    {
                        // Splits only at the first '=', so "token=a=b" gives the name token and
                        // the value a=b. A part with no '=', or with an empty side such as "a=",
                        // leaves fewer than two pieces and is skipped.
                        var cookie = cookieValues[i]?.Trim().Split(new [] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);

                        if (cookie != null && cookie.Length > 1)
                        {
                            try
                            {
                                // Each cookie is scoped to the host of the root URI.
                                var cookieContainer = new System.Net.Cookie();

                                    cookieContainer.Domain = uri.Host;
                                    cookieContainer.Name = cookie[0]?.Trim();
                                    cookieContainer.Value = cookie[1]?.Trim();

                                    CookieJar.AddCoookie(uri, cookieContainer);
                            }
                            catch
                            {
                                // Cookie just failed to add. Doesn't matter.
                            }
                        }
                    }
                }
            }

            // Builds the include/exclude URL lookups, the accept-language lookup and the
            // query-parameter lookup used while scheduling.
            LoadRobotDotText(uri);

            // A fresh result per run. Its reason stays null until a stop path sets one.
            _crawlResult = new CrawlResult();
            _crawlResult.RootUri = _crawlContext.RootUri;
            _crawlResult.ReasonForStop = null;
            _crawlResult.CrawlContext = _crawlContext;

            _crawlContext.CrawlStartDate = DateTime.Now;

            // Clears stop requests left from an earlier run so they cannot end this one before it
            // starts.
            _crawlContext.IsCrawlStopRequested = false;
            _crawlContext.IsCrawlHardStopRequested = false;

            _crawlCancellationReported = false;
            _crawlStopReported = false;
            _crawlComplete = false;

            var overallStopwatch = Stopwatch.StartNew();

            // The interval is in milliseconds: a limit of 600 seconds gives 600000. When it
            // elapses, HandleCrawlTimeout requests a hard stop and the loop ends on its next
            // check.
            if (_crawlContext.CrawlConfiguration.CrawlTimeoutSeconds > 0)
            {
                _timeoutTimer = new Timer(_crawlContext.CrawlConfiguration.CrawlTimeoutSeconds * 1000);
                _timeoutTimer.Elapsed += HandleCrawlTimeout;
                _timeoutTimer.Start();
            }

            try
            {
                CrawlScheduledUrls();
            }
            catch (OperationCanceledException e)
            {

            }
            catch (InvalidOperationException e)
            {

            }
            catch (Exception e)
            {
                // Only this generic reason is set here. If the crawl already stored an exception,
                // that first exception is kept.
                _crawlResult.ReasonForStop = "An error occurred during the crawl";

                if (_crawlResult.ErrorException == null)
                {
                    _crawlResult.ErrorException = e;
                }

                Logger.Fatal(e, $"Error during crawl for {uri} ID {_crawlContext.CrawlConfiguration.WebsiteAuditLogId}");
            }
            finally
            {
                // The context's reason (for example a dropped connection or a 429) is used only if
                // nothing wrote a reason directly onto the result. Reasons such as the page limit
                // or a manual stop therefore win.
                if (_crawlResult.ReasonForStop.IsNullOrEmpty() && _crawlContext.ReasonForStop.IsNotNullOrEmpty())
                {
                    _crawlResult.ReasonForStop = _crawlContext.ReasonForStop;
                }

                // A crawl that dropped its connection is flagged to pause rather than treated as
                // finished.
                if (_crawlContext.HasDroppedConnection)
                {
                    _crawlResult.HasDroppedConnection = true;
                    _crawlResult.Pause = true;
                }

                // Runs even when the crawl threw. The manager is created only in the constructor.
                if (_threadManager != null)
                {
                    _threadManager.Dispose();
                    _threadManager = null;
                }
            }

            // Cleared after every run, so external-host state does not outlive the crawl.
            _crawlDecisionMaker?.Clear();
            _pageRequester?.Close();

            // Timeout
            _timeoutTimer?.Stop();
            _timeoutTimer?.Close();
            _timeoutTimer?.Dispose();

            // The stopwatch started after cookie and lookup setup, so Elapsed covers the crawl run
            // and the cleanup, not that preparation.
            overallStopwatch?.Stop();

            _crawlResult.Elapsed = overallStopwatch.Elapsed;

            return _crawlResult;
        }

        /// <summary>
        /// We use a thread manager for the sitemap discovery before the main crawl, in order
        /// to be able to more-quickly make requests to subdomains.
        /// </summary>
        /// <param name="chromeClient"></param>
        private void InitThreadManager(ChromeClient chromeClient)
        {
            if (_threadManager == null)
            {
                // Default used when MaxConcurrentThreadCount is zero or negative. The dispatch
                // loop applies the same default to its semaphore.
                int maxThreads = 5;

                if (_crawlContext.CrawlConfiguration.MaxConcurrentThreadCount > 0)
                {
                    maxThreads = _crawlContext.CrawlConfiguration.MaxConcurrentThreadCount;
                }

                _threadManager = new TaskThreadManager(maxThreads);
            }
        }

        /// <summary>
        /// Rebuilds every scheduling lookup from the configuration on each Crawl, so configuration
        /// changes between runs take effect.
        /// </summary>
        private void LoadRobotDotText(Uri uri)
        {
            _includedUrlsLookup = new UrlDirective(_crawlContext.CrawlConfiguration.IncludeUrls, true);
            _excludedUrlsLookup = new UrlDirective(_crawlContext.CrawlConfiguration.ExcludedUrls, false);
            _acceptedLanguageLookup = AcceptedLanguageLookup.Load(_crawlContext.CrawlConfiguration.AcceptLanguage, _crawlContext.CrawlConfiguration.AcceptLanguages);

            _parametersLookup = new Dictionary<string, byte>();

            // The allow-list of parameters is used only when parameter crawling is off. With
            // parameter crawling on, every query string is accepted.
            if (!_crawlContext.CrawlConfiguration.ShouldCrawlParameters && _crawlContext.CrawlConfiguration.IncludedParameters.IsNotNullOrEmpty())
            {
                // Splits on CR and LF separately and drops empty pieces, so Windows and Unix line
                // endings both work.
                var parametersStr = _crawlContext.CrawlConfiguration.IncludedParameters.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // We now support copy and paste straight from Excel so there may be empty records
                var parameters = parametersStr.Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();

                if (parameters.Length > 0)
                {
                    for (var i = 0; i < parameters.Length; i++)
                    {
                        // "SessionID=" becomes "sessionid". The query string is lowercased too
                        // before lookup, so matching is case-insensitive. Repeated names are added
                        // only once.
                        string parameter = parameters[i].Replace("=", string.Empty).Trim().ToLower();

                        if (!_parametersLookup.ContainsKey(parameter))
                        {
                            _parametersLookup.Add(parameter, 0);
                        }
                    }
                }
            }
         }

        /// <summary>
        /// Raised after the first page has been processed inline and before the parallel loop
        /// starts.
        /// </summary>
        public event Action CrawlStarted;

        public event EventHandler<PageFoundByCrawlerArgs> PageAlreadyCrawled;

        /// <summary>
        /// Handler exceptions are swallowed, so a faulty subscriber cannot break crawling.
        /// </summary>
        protected void FirePageAlreadyCrawledEvent(PageToCrawl pageToCrawl)
        {
            try
            {
                PageAlreadyCrawled?.Invoke(this, new PageFoundByCrawlerArgs(_crawlContext, pageToCrawl));
            }
            catch
            {
            }
        }

        public event EventHandler<PageCrawlStartingArgs> PageCrawlStartingAsync;

        public event EventHandler<PageCrawlStartingArgs> PageCrawlProcessedAsync;

        public event EventHandler<PageCrawlCompletedArgs> PageCrawlCompletedAsync;

        public event EventHandler<PageCrawlDisallowedArgs> PageCrawlDisallowedAsync;

        public event EventHandler<PageCrawlExcludedArgs> PageCrawlExcludedAsync;

        public event EventHandler<PageLinksCrawlDisallowedArgs> PageLinksCrawlDisallowedAsync;

        public Action ScheduleUrlsComplete;

        /// <summary>
        /// Despite the Async suffix, handlers run synchronously on the calling page task. An
        /// exception from a handler of this event propagates to the caller.
        /// </summary>
        protected void FirePageCrawlStartingEventAsync(PageToCrawl pageToCrawl)
        {
            PageCrawlStartingAsync?.Invoke(this, new PageCrawlStartingArgs(_crawlContext, pageToCrawl));
        }

        /// <summary>
        /// Also raised when a page task throws or is cancelled, so listeners learn that a page left
        /// the pipeline without completing.
        /// </summary>
        protected void FirePageCrawlProcessedEventAsync(PageToCrawl pageToCrawl)
        {
            PageCrawlProcessedAsync?.Invoke(this, new PageCrawlStartingArgs(_crawlContext, pageToCrawl));
        }

        /// <summary>
        /// Each completion, including failures, redirects and resources, increments CrawledCount
        /// and marks the hash processed. CheckMaxPagesToCrawlReached counts that processed set.
        /// </summary>
        protected void FirePageCrawlCompletedEventAsync(CrawledPage crawledPage)
        {
            _crawlContext.CrawledCount++;

            _scheduler.AddProcessed(crawledPage.UriHash);

            PageCrawlCompletedAsync?.Invoke(this, new PageCrawlCompletedArgs(_crawlContext, crawledPage));
        }

        /// <summary>
        /// Handler exceptions are swallowed, like the already-crawled event. Disallowed pages get
        /// this event instead of the completion event.
        /// </summary>
        protected void FirePageCrawlDisallowedEventAsync(PageToCrawl pageToCrawl, string reason, string disallowRobotsTxtDirective = null)
        {
            try
            {
                PageCrawlDisallowedAsync?.Invoke(this, new PageCrawlDisallowedArgs(_crawlContext, pageToCrawl, reason, disallowRobotsTxtDirective));
            }
            catch
            {
            }
        }

        protected void FirePageLinksCrawlDisallowedEventAsync(CrawledPage crawledPage, string reason)
        {
             PageLinksCrawlDisallowedAsync?.Invoke(this, new PageLinksCrawlDisallowedArgs(_crawlContext, crawledPage, reason));
        }

        public Action<string> Log;

        protected void FireEventLog(string message)
        {
            Log?.Invoke(message);
        }
        
        private UrlRewriter _urlRewriter;
        
        private AcceptedLanguageLookup _acceptedLanguageLookup;
        
        private Settings _settings;

        /// <summary>
        /// Order matters: scheduling first, then the first page inline so the loop has links to
        /// work on, then CrawlStarted, then the parallel loop. Exceptions from the loop are
        /// swallowed, and Crawl returns normally.
        /// </summary>
        protected void CrawlScheduledUrls()
        {
            if (_scheduleUrls && ScheduleUrls())
            {
                ScheduleUrlsComplete?.Invoke();
            }
            
            // Passes addToQueue as true, so the first page's links go to the scheduler's memory
            // through AddRangeToMemory rather than AddRange.
            ProcessInitialPageWork();

            CrawlStarted?.Invoke();

            try
            {
                CrawlAndProcessUrls();
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Dispatches pages until completion, stop or cancellation. The semaphore is acquired
        /// before taking a page and released when its task ends. When the queue is empty, the loop
        /// sleeps and eventually declares the crawl complete. In every case it saves the scheduled
        /// URLs at the end.
        /// </summary>
        private void CrawlAndProcessUrls()
        {
            _stopped = false;

            // Per-second rate limiting applies only to the basic HTTP crawler, and only with a
            // positive limit.
            bool limitThreadsByUrlsPerSecond = _crawlContext.CrawlConfiguration.CrawlerType == CrawlerType.BasicCrawler &&
                    _crawlContext.CrawlConfiguration.LimitUrlsPerSecond &&
                    _crawlContext.CrawlConfiguration.MaxUrlsPerSecondCount > 0;

            RateGate rateGate = null;

            // One of the main reasons for the long-running Task tree issue was the semaphore were not being disposed
            int maxThreads = _crawlContext.CrawlConfiguration.MaxConcurrentThreadCount > 0 ? _crawlContext.CrawlConfiguration.MaxConcurrentThreadCount : 5;
            // The initial and maximum counts are equal. Each page task holds one slot until it
            // finishes, so at most maxThreads pages are in flight.
            Semaphore degreeOfParallelism = new Semaphore(maxThreads, maxThreads);

            try
            {
                if (limitThreadsByUrlsPerSecond)
                {
                    // Allows MaxUrlsPerSecondCount page completions per one-second window. Page
                    // tasks wait on it before releasing their slot.
                    rateGate = new RateGate(_crawlContext.CrawlConfiguration.MaxUrlsPerSecondCount, TimeSpan.FromSeconds(1));
                }

                int chromeTimeout = ChromePageRequester.GetCancellationTokenTimeout(_crawlContext.CrawlConfiguration, 10);

                // This is extremely hacky to handle lock issue between request and error printing here ~ might be requests hanging out in limbo forever
                // This timeout is just a last resort timeout to make sure everything is returned
                int pageRequestTimeout = PageRequester.GetCancellationTokenTimeout(_crawlContext.CrawlConfiguration) + 10000;

                while (true)
                {
                    // Checked at the top of every pass. Stop only affects new work; tasks already
                    // running keep going.
                    if (_crawlComplete || _isStopped || CancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }    

                    // Once a stop has been reported, the loop skips taking pages and falls through
                    // to the check that marks the crawl complete.
                    if (!_crawlStopReported)
                    {
                        // Blocks until a running task frees a slot, or until the no-page path
                        // below releases one.
                        degreeOfParallelism.WaitOne();
                        
                        // Checked after the wait so the decision reflects pages that finished
                        // during it, for example the page limit reached meanwhile.
                        PostProcessPageChecks();

                        // Seems silly pulling this in after we go ahead and wait again, but this can actually cause us to massively 
                        // waste time
                        if (_crawlStopReported || _crawlComplete || _isStopped || CancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }

                        // Returns null when no page is ready, which leads to the idle countdown
                        // below.
                        PageToCrawl pageToCrawl = _scheduler.GetNext(_crawlDepth);

                        if (pageToCrawl != null)
                        {
                            FirePageCrawlStartingEventAsync(pageToCrawl);

                            // Browser rendering of internal pages uses the Chrome timeout. All
                            // other requests use the HTTP timeout plus the safety margin.
                            int pageRequestTimeToUse = pageToCrawl.IsInternal && _crawlContext.CrawlConfiguration.CrawlerType == CrawlerType.Browser ? chromeTimeout : pageRequestTimeout;

                            // The constructor takes milliseconds. The token is passed to Task.Run
                            // and to the rate gate wait, so a task that has not started before it
                            // expires is cancelled. The extra 10000 added to the HTTP timeout is
                            // therefore ten seconds.
                            var crawlTask = new CancellationTokenSource(pageRequestTimeToUse);

                            Task.Run(() =>
                            {
                                // Any page starting resets the idle counter, so the crawl ends
                                // only after the queue has stayed empty for the whole countdown.
                                _completionChecks = 0;

                                // Stays true if crawling throws, so failed pages still count
                                // toward the rate limit. ProcessPage returns false for external or
                                // stopped pages, and those skip the rate gate.
                                bool limitRate = true;

                                try
                                {
                                    var crawledPage = CrawlPageToCrawl(pageToCrawl);

                                    // A page fetched after a stop or cancellation is not
                                    // processed, so it gets no completion event.
                                    if (!_crawlComplete && !_isStopped && !CancellationTokenSource.IsCancellationRequested)
                                    {
                                        limitRate = ProcessPage(pageToCrawl, crawledPage, false);
                                    }
                                }
                                catch
                                {
                                    FirePageCrawlProcessedEventAsync(pageToCrawl);
                                }
                                finally
                                {
                                    // The wait happens before the slot is released, so the rate
                                    // gate throttles how fast new pages can start, not just how
                                    // fast pages finish.
                                    if (limitThreadsByUrlsPerSecond && limitRate && !_stopped)
                                    {
                                        rateGate?.WaitToProceed(crawlTask.Token);
                                    }

                                    try
                                    {
                                        // After the loop's finally block the semaphore is
                                        // disposed, so a late release is skipped. Any
                                        // ObjectDisposedException is also caught.
                                        if (!_stopped)
                                        {
                                            degreeOfParallelism?.Release();
                                        }
                                    }
                                    catch
                                    {
                                        // Ignored
                                    }
                                }
                            }, crawlTask.Token)
                            .ContinueWith(tsk =>
                                {
                                    // Runs when the page task is cancelled, for example because
                                    // its token expired before it started, so listeners still get
                                    // a processed event for the page.
                                    FirePageCrawlProcessedEventAsync(pageToCrawl);
                                }, 
                                TaskContinuationOptions.OnlyOnCanceled)
                            .ContinueWith(tsk =>
                                {
                                    FirePageCrawlProcessedEventAsync(pageToCrawl);
                                },
                                TaskContinuationOptions.OnlyOnFaulted);

                            // The slot stays taken. The page task releases it when it finishes.
                            continue;
                        }

                        // If we got to the end, release the internal site semaphore
                        try
                        {
                            // No page was taken, so no task will release this slot. Releasing it
                            // here keeps the semaphore count balanced.
                            if (!_stopped)
                            {
                                degreeOfParallelism?.Release();
                            }
                        }
                        catch
                        {
                            // Ignored
                        }
                    }

                    // A reported stop becomes completion here, which ends the loop after the
                    // current pass.
                    if (_crawlStopReported || _crawlComplete)
                    {
                        if (!_crawlComplete)
                        {
                            _crawlComplete = true;
                        }

                        break;
                    }
                    
                    try
                    {
                        try
                        {
                            // 5 * 6 = 30 checks of 500 ms each. Unless a page task starts in
                            // between, about 15 seconds with an empty queue ends the crawl.
                            var completionCheckTime = 5 * 6;

                            if (_completionChecks >= completionCheckTime)
                            {
                                _crawlComplete = true;
                            }
                            else
                            {
                                Thread.Sleep(500);
                                _completionChecks++;
                            }
                        }
                        catch
                        {
                            // Ignored
                        }
                    }
                    finally
                    {
                        _checkCompleteStatus = false;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Set before the disposals so tasks still running stop using the semaphore and the
                // rate gate.
                _stopped = true;

                // DISPOSE OF THREADS !
                degreeOfParallelism?.Dispose();
                degreeOfParallelism = null;

                rateGate?.Dispose();
                rateGate = null;

                // Save URLs to resume at some other point in time
                _scheduler.SaveScheduledUrls();
            }
            
            // Detaches these listeners so late page tasks no longer notify them after the loop has
            // ended. Subscribers must reattach before another Crawl.
            PageAlreadyCrawled = null;
            PageCrawlStartingAsync = null;
            PageCrawlCompletedAsync = null;
            PageCrawlDisallowedAsync = null;
            PageLinksCrawlDisallowedAsync = null;
        }

        private static IEnumerable<bool> Infinite()
        {
            while (true)
            {
                yield return true;
            }
        }

        /// <summary>
        /// Crawls the first queued page on the calling thread, passing addToQueue as true. The stop
        /// checks run even when the queue is empty.
        /// </summary>
        private void ProcessInitialPageWork()
        {
            var pageToCrawl = _scheduler.GetNext(_crawlDepth);

            if (pageToCrawl != null)
            {
                FirePageCrawlStartingEventAsync(pageToCrawl);

                var crawledPage = CrawlPageToCrawl(pageToCrawl);

                ProcessPage(pageToCrawl, crawledPage, true);
            }

            PostProcessPageChecks();
        }

        /// <summary>
        /// A hard stop only becomes the reported-stop flag the loop watches. Its difference from a
        /// normal stop lies in what the rest of the code does with IsCrawlHardStopRequested.
        /// </summary>
        protected void CheckForHardStopRequest()
        {
            if (!_crawlContext.IsCrawlHardStopRequested)
            {
                return;
            }

            if (!_crawlStopReported)
            {
                _crawlStopReported = true;
            }
        }

        /// <summary>
        /// Order matters: the page-limit and cancellation checks set IsCrawlHardStopRequested, and
        /// CheckForHardStopRequest picks that up on this or the next pass.
        /// </summary>
        protected void PostProcessPageChecks()
        {
            CheckMaxPagesToCrawlReached();
            CheckForHardStopRequest();
            CheckForCancellationRequest();
            CheckForStopRequest();
        }

        private void CheckMaxPagesToCrawlReached()
        {
            // Strictly greater: with a limit of 100, the stop is requested once 101 URLs are
            // processed. Pages already in flight still complete.
            if (_crawlContext.CrawlConfiguration.MaxPagesToCrawl > 0 &&
                 _scheduler.ProcessedUrlRepository.Count > _crawlContext.CrawlConfiguration.MaxPagesToCrawl)
            {
                _crawlResult.ReasonForStop = $"Maximum URLs to crawl limit of {_crawlContext.CrawlConfiguration.MaxPagesToCrawl} reached";
                _crawlContext.IsCrawlHardStopRequested = true;
            }
        }

        protected void CheckForCancellationRequest()
        {
            if (!_crawlContext.CancellationTokenSource.IsCancellationRequested)
            {
                return;
            }
            else
            {
                // Later checks after the first cancellation do nothing, so the reason and flags
                // are set only once.
                if (_crawlCancellationReported)
                {
                    return;
                }
                
                Logger.Debug($"Crawler IsCancellationRequested and IsCrawlHardStopRequested");

                _crawlResult.ReasonForStop = "Manually Stopped";
                _crawlContext.IsCrawlHardStopRequested = true;

                _crawlCancellationReported = true;
            }
        }

        protected void CheckForStopRequest()
        {
            if (!_crawlContext.IsCrawlStopRequested)
            {
                return;
            }

            if (!_crawlStopReported)
            {
                _crawlStopReported = true;
            }
            
            Logger.Debug($"CheckForStopRequest IsCrawlHardStopRequested");
        }

        /// <summary>
        /// Stops its own timer so the handler fires once. It only flags a hard stop; the loop and
        /// PostProcessPageChecks do the actual stopping.
        /// </summary>
        protected void HandleCrawlTimeout(object sender, ElapsedEventArgs e)
        {
            (sender as Timer)?.Stop();

            _crawlContext.IsCrawlHardStopRequested = true;
            Logger.Debug($"Crawler HandleCrawlTimeout IsCrawlHardStopRequested");
        }

        /// <summary>
        /// Returns false to reject a link during a sample crawl. Sources outside the allowed list,
        /// and every link when sampling is off, are accepted without being counted. Counted links
        /// are capped per depth: with a limit of 10 at depth 2, the eleventh counted link at depth
        /// 2 is rejected.
        /// </summary>
        private bool TryAddUrlToSampleCrawlLog(UriSource uriSource, int crawlDepth)
        {
            if (!_crawlContext.CrawlConfiguration.DoSampleCrawl)
            {
                return true;
            }
            
            // Only amend log if plain hyperlink, AMP link, HREFLANG link or sitemap entry
            
            var allowedSources = new[]
            {
                UriSource.NoSource,
                UriSource.Sitemap, 
                UriSource.LinkTag,
                UriSource.AnchorLink,
                UriSource.HreflangHTTPHeader,
                UriSource.HreflangLink,
                UriSource.XMLSitemapHreflang,
                UriSource.HTMLSiteMap,
                UriSource.CSVSiteMap,
                UriSource.XMLSiteMap,
                UriSource.RSSSiteMap,
                UriSource.PageTurningLink
            };

            if (!allowedSources.Contains(uriSource))
            {
                return true;
            }

            // Any depth at or beyond the sample maximum is rejected outright, whatever its count.
            if (crawlDepth >= _crawlContext.CrawlConfiguration.SampleCrawlMaximumCrawlDepth)
            {
                return false;
            }
            
            if (_sampleCrawlLog.ContainsKey(crawlDepth))
            {
                if (_sampleCrawlLog[crawlDepth] >= _crawlContext.CrawlConfiguration.SampleCrawlMaximumPagesPerDepth)
                {
                    return false;
                }
                
                _sampleCrawlLog[crawlDepth]++;
            }    
            else
            {
                _sampleCrawlLog.TryAdd(crawlDepth, 1);
            }

            return true;
        }

        /// <summary>
        /// Returns the crawled page.
        /// </summary>
        /// <param name="pageToCrawl"></param>
        /// <returns></returns>
        private CrawledPage CrawlPageToCrawl(PageToCrawl pageToCrawl)
        {
            if (pageToCrawl == null || _isStopped)
            {
                return null;
            }

            if (pageToCrawl.IsRetry)
            {
                // Retries are counted here, when the re-queued page is picked up again, not when
                // it is re-queued. CrawlThePage then clears IsRetry.
                pageToCrawl.RetryCount++;
            }

            // Hreflang links are exempt from the external host limit, so international analysis
            // still reaches them when their host has been blocked.
            if (!pageToCrawl.IsInternal && 
                !(pageToCrawl.Source == UriSource.HreflangHTTPHeader || pageToCrawl.Source == UriSource.HreflangLink || pageToCrawl.Source == UriSource.XMLSitemapHreflang) &&
                !_crawlDecisionMaker.CanStillCrawlExternalPage(pageToCrawl))
            {
                // The excluded page is returned, so ProcessPage completes it once instead of
                // retrying this page.
                return CreateExternalHostExcludedCrawlPage(pageToCrawl);
            }
            
            return CrawlThePage(pageToCrawl);
        }

        /// <summary>
        /// Returns TRUE if the site is internal and the rate gate should apply - FALSE if the site is external (and the rate gate should not apply).
        /// </summary>
        /// <param name="pageToCrawl"></param>
        /// <param name="crawledPage"></param>
        /// <returns></returns>
        protected bool ProcessPage(PageToCrawl pageToCrawl, CrawledPage crawledPage, bool addToQueue)
        {
            try
            {
                if (crawledPage == null)
                {
                    if (pageToCrawl.RetryCount < _crawlContext.CrawlConfiguration.MaxRetryCount)
                    {
                        // Marks the page so CrawlPageToCrawl increments its RetryCount on the next
                        // attempt.
                        pageToCrawl.IsRetry = true;

                        // Hack-ish - schedule will try and add the URL to the queue - but because we gave it an ID it will only go the scheduler
                        pageToCrawl.Id = 0;

                        _scheduler.Add(pageToCrawl, false);
                        // Internal pages still report true so a retried request counts toward the
                        // rate gate.
                        return pageToCrawl.IsInternal;
                    }

                    // Failed (after x attempts) to crawl the target Uri
                    var crawledPageFailed = CreateFailedCrawlPage(pageToCrawl);

                    FirePageCrawlCompletedEventAsync(crawledPageFailed);

                    return pageToCrawl.IsInternal;
                }

                if (_isStopped)
                {
                    // The page is dropped without a completion event, and false skips the rate
                    // gate wait.
                    return false; 
                }

                ProcessCrawledPage(crawledPage, addToQueue);
            }
            catch (OperationCanceledException)
            {
                // Ignored
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Error in {nameof(ProcessPage)} for {pageToCrawl?.Uri}");
            }

            // Reached after any caught exception. A missing page reports false, otherwise the
            // internal flag decides the rate limit.
            if (pageToCrawl == null)
            {
                return false;
            }

            return pageToCrawl.IsInternal;
        }

        /// <summary>
        /// Has no HTTP response, so later reporting sees only the exception message and the fields
        /// mapped from the queued page.
        /// </summary>
        private CrawledPage CreateFailedCrawlPage(PageToCrawl pageToCrawl)
        {
            var result = new CrawledPage(pageToCrawl.Uri, false);
            result.Exception = new Exception("Crawler failed to parse this page too many times.");
            Map(pageToCrawl, result);

            return result;
        }

        /// <summary>
        /// Also has no response, so when ProcessCrawledPage handles it, the null status is recorded
        /// as one more external host error before completion.
        /// </summary>
        private CrawledPage CreateExternalHostExcludedCrawlPage(PageToCrawl pageToCrawl)
        {
            var result = new CrawledPage(pageToCrawl.Uri, false);
            result.Exception = new Exception("URL not crawled. Server errored too many times.");
            Map(pageToCrawl, result);

            return result;
        }

        /// <summary>
        /// A whole load of boring stuff that can be separated from the main thing.
        /// </summary>
        /// <param name="crawledPage"></param>
        private void ProcessCrawledPage(CrawledPage crawledPage, bool addToQueue = false)
        {
            try
            {
                // Mark all URLs that were redirected from this URL as being crawled
                // So we can avoid crawling them later
                if (crawledPage.RedirectedFrom != null)
                {
                    // We'll add the actual root of the redirect chain as processed url
                    _scheduler.AddProcessed(crawledPage.UriHash);

                    // Returns false when the final URL was already recorded as crawled, for
                    // example from a sitemap. The chain is still completed below before returning.
                    var added = _scheduler.AddCrawled(crawledPage, true);

                    // Walks the chain backwards from the final page to the first URL that
                    // redirected.
                    var foo = crawledPage.RedirectedFrom;

                    // Hashes already visited in this walk, used to stop on cycles.
                    var urlsInChain = new HashSet<long>();

                    while (foo != null)
                    {
                        // Should never happen but this has crashed a lot of audits
                        if (urlsInChain.Contains(foo.UriHash))
                        {
                            break;
                        }

                        // Each earlier hop is mapped, recorded and completed only when
                        // AddProcessed returns true for it, so a hop shared by several chains is
                        // reported once.
                        if (_scheduler.AddProcessed(foo.UriHash))
                        {
                            // Copies the final page's id, depth, parent and flags onto the earlier
                            // hop so it is reported with the same context.
                            MapRedirect(crawledPage, foo);

                            _scheduler.AddCrawled(foo, true);

                            FirePageCrawlCompletedEventAsync(foo);
                        }

                        urlsInChain.Add(foo.UriHash);

                        foo = foo.RedirectedFrom;

                        // Checked on each hop so a long chain does not delay cancellation.
                        ThrowIfCancellationRequested();
                    }

                    urlsInChain.Clear();
                    urlsInChain = null;
                    
                    // This URL was processed before (probably by a sitemap). So we don't bother doing the rest.
                    if (!added)
                    {
                        return;
                    }
                }
                else if (IsRedirect(crawledPage))
                {
                    // Schedules the redirect target, if it is allowed. The redirecting page itself
                    // gets no link parsing or retry.
                    ProcessRedirect(crawledPage);

                    // Fire the completed because there were multiple (3) places where this was not getting called
                    FirePageCrawlCompletedEventAsync(crawledPage);

                    return;
                }

                // Set only for socket errors that mean the host or network could not be reached at
                // all.
                bool hasNetworkError = false;

                var statusCode = crawledPage?.HttpWebResponse?.StatusCode;

                if (statusCode == null)
                {
                    // The innermost exception is checked because the socket error is usually
                    // wrapped by the request layer.
                    var socketException = crawledPage?.Exception?.GetBaseException() as SocketException;

                    if (socketException != null)
                    {
                        if (socketException.SocketErrorCode == SocketError.AddressNotAvailable
                            || socketException.SocketErrorCode == SocketError.NetworkDown
                            || socketException.SocketErrorCode == SocketError.NetworkUnreachable
                            || socketException.SocketErrorCode == SocketError.HostDown
                            || socketException.SocketErrorCode == SocketError.HostUnreachable
                            || socketException.SocketErrorCode == SocketError.HostNotFound)
                        {
                            hasNetworkError = true;

                            if (crawledPage.IsInternal)
                            {
                                // Counts internal unreachable errors. Any internal response with a
                                // status resets it to zero, so only an unbroken run of failures
                                // counts.
                                _crawlContext.DroppedConnections++;

                                // Killswitch for large numbers of dropped connections.
                                if (_crawlContext.DroppedConnections > 10)
                                {
                                    _crawlContext.ReasonForStop = "Network or internet connection dropped";
                                    _crawlContext.IsCrawlHardStopRequested = true;
                                    _crawlContext.IsCrawlStopRequested = true;
                                    _crawlContext.HasDroppedConnection = true;
                                }
                            }
                            else
                            {
                                // External URL has basically did not resolve
                                _crawlDecisionMaker.AddExternalHostBlock(crawledPage.Uri.Host);
                            }
                        }
                    }
                }

                // Status handling is skipped for network errors, which go straight to the retry
                // check below.
                if (!hasNetworkError)
                {
                    if (!crawledPage.IsInternal)
                    {
                        // If we don't have a response, it may be e.g. connection reset by peer
                        // In which case the host is unavailable
                        if (statusCode == null)
                        {
                            // A missing status with no socket error counts as a host error toward
                            // the decision maker's limit on crawling that external host.
                            _crawlDecisionMaker.AddExternalHostError(crawledPage);
                        }
                        else if (statusCode == TooManyRequests)
                        {
                            // A 429 from an external host blocks only that host. The internal 429
                            // handling further down stops the whole crawl.
                            _crawlDecisionMaker.AddExternalHostBlock(crawledPage.Uri.Host);
                        }
                        
                        // Crawled - continue to do other work
                        if (statusCode == HttpStatusCode.OK && crawledPage.IsHtml())
                        {
                            // Crawling AMP links
                            if (_crawlContext.CrawlConfiguration.CrawlAmpUrls && crawledPage.Source == UriSource.AMP_HTML_Link)
                            {
                                // External AMP and hreflang pages get their documents built for
                                // analysis, but their links are never parsed or scheduled.
                                crawledPage.InitializeRenderedDocument();
                                crawledPage.InitializeResponseDocument();
                            }
                            else if (_crawlContext.CrawlConfiguration.InternationalAnalysis && 
                                    (crawledPage.Source == UriSource.HreflangHTTPHeader || crawledPage.Source == UriSource.HreflangLink || crawledPage.Source == UriSource.XMLSitemapHreflang))
                            {
                                crawledPage.InitializeRenderedDocument();
                                crawledPage.InitializeResponseDocument();
                            }
                        }
                        else
                        {
                            // A null status matches no case, and it was already counted above.
                            // Other codes such as 404 are not treated as host errors.
                            switch (statusCode)
                            {
                                case HttpStatusCode.Unauthorized:
                                case HttpStatusCode.Forbidden:
                                case HttpStatusCode.MethodNotAllowed:
                                case HttpStatusCode.NotAcceptable:
                                case HttpStatusCode.RequestTimeout:
                                case HttpStatusCode.InternalServerError:
                                case HttpStatusCode.BadGateway:
                                case HttpStatusCode.ServiceUnavailable:
                                case HttpStatusCode.GatewayTimeout:
                                case HttpStatusCode.HttpVersionNotSupported:
                                case HttpStatusCode.NonAuthoritativeInformation:
                                case HttpStatusCode.UseProxy:
                                case HttpStatusCode.BadRequest:
                                    _crawlDecisionMaker.AddExternalHostError(crawledPage);
                                    break;
                            }
                        }
                    }
                    else if (statusCode != null)
                    {
                        // Any internal response with a status shows the connection works, so the
                        // dropped-connection run restarts.
                        _crawlContext.DroppedConnections = 0;

                        // Only successful internal HTML is parsed. Other statuses fall to the 429
                        // check and then to the retry decision below.
                        if (statusCode == HttpStatusCode.OK && crawledPage.IsHtml())
                        {
                            ThrowIfCancellationRequested();

                            crawledPage.InitializeRenderedDocument();
                            crawledPage.InitializeResponseDocument();

                            // Noindexed pages are reported as disallowed and return without a
                            // completion event, so their links are never scheduled.
                            if (!_crawlContext.CrawlConfiguration.CrawlNoindexedUrls)
                            {
                                // Checks the HTTP robots header for the wildcard agent before
                                // looking at meta tags.
                                if (crawledPage.HttpWebResponse.HasHttpNoindex("*") == true)
                                {
                                    FirePageCrawlDisallowedEventAsync(crawledPage, "Noindex", string.Empty);
                                    return;
                                }

                                var metaRobots = crawledPage.ResponseDom.Meta("robots");

                                // Scan for these to prevent crawling. This won't prevent the URL from entering the queue
                                if (metaRobots.IsNotNullOrEmpty())
                                {
                                    // Substring match, so a value such as "noindex, follow" or
                                    // "none" blocks, while "index, follow" passes.
                                    if (metaRobots.IndexOf("noindex", StringComparison.OrdinalIgnoreCase) > -1 ||
                                        metaRobots.IndexOf("none", StringComparison.OrdinalIgnoreCase) > -1)
                                    {
                                        FirePageCrawlDisallowedEventAsync(crawledPage, "Noindex", string.Empty);
                                        return;
                                    }
                                }

                                // Use the setting from the crawler not *
                                var footbar = crawledPage.ResponseDom.Meta(_crawlContext.CrawlConfiguration.RobotsDotTextUserAgentString);

                                if (footbar.IsNotNullOrEmpty())
                                {
                                    if (footbar.IndexOf("noindex", StringComparison.OrdinalIgnoreCase) > -1 ||
                                        footbar.IndexOf("none", StringComparison.OrdinalIgnoreCase) > -1)
                                    {
                                        FirePageCrawlDisallowedEventAsync(crawledPage, "Noindex", string.Empty);
                                        return;
                                    }
                                }
                            }

                            ThrowIfCancellationRequested();

                            // Asked before parsing because the decision may also request a stop
                            // through SignalCrawlStopIfNeeded.
                            bool shouldCrawlPageLinks = ShouldCrawlPageLinks(crawledPage);

                            // When any of these audits is on, resources are parsed and
                            // SchedulePageLinks takes its resource branch.
                            bool filterDownloadedResources = _crawlContext.CrawlConfiguration.DoFrontEndAudit || 
                                _crawlContext.CrawlConfiguration.DoCodeCoverageAudit || _crawlContext.CrawlConfiguration.ResourceAnalysis;
                            
                            bool crawlAmpUrls = _crawlContext.CrawlConfiguration.CrawlAmpUrls;
                            bool crawlHrefLang = _crawlContext.CrawlConfiguration.InternationalAnalysis;

                            crawledPage.MetaNofollow = crawledPage.IsCrawlPageNoFollowed();

                            // Collects hreflang links first, then AMP links, then resources, then
                            // ordinary links, so that is also the order in which SchedulePageLinks
                            // sees them.
                            var parsedUris = new List<ParsedUri>();

                            if (crawlHrefLang)
                            {
                                AddHreflangParsedLinks(crawledPage, parsedUris);
                            }

                            if (crawlAmpUrls)
                            {
                                AddAmpParsedLinks(crawledPage, parsedUris);
                            }

                            if (filterDownloadedResources)
                            {
                                AddResourceParsedLinks(crawledPage, parsedUris);
                            }

                            if (shouldCrawlPageLinks)
                            {
                                // Keeps links already attached to the page before
                                // AddAllUrisToPageLinks overwrites ParsedLinks with the parser's
                                // result.
                                if (crawledPage.ParsedLinks.HasItems())
                                {
                                    parsedUris.AddRange(crawledPage.ParsedLinks);
                                }

                                AddAllUrisToPageLinks(crawledPage, parsedUris);
                            }
                            
                            // The merged list replaces whatever the parser stored, and
                            // SchedulePageLinks reads it from here.
                            crawledPage.ParsedLinks = parsedUris;
                            
                            ThrowIfCancellationRequested();

                            if (parsedUris.HasItems())
                            {
                                // SchedulePageLinks fires the completion itself, after queuing the
                                // links.
                                SchedulePageLinks(crawledPage, filterDownloadedResources, addToQueue);
                            }
                            else
                            {
                                FirePageCrawlCompletedEventAsync(crawledPage);
                            }

                            return;
                        }
                        else
                        {
                            // An internal 429 stops the crawl at once. The page is neither retried
                            // nor completed.
                            if (statusCode == TooManyRequests)
                            {
                                // Kill on 429s
                                _crawlContext.ReasonForStop = "The website returned a HTTP Status of 429 'Too Many Requests'. Audit was stopped, as no more URLs could be audited.";
                                _crawlContext.IsCrawlHardStopRequested = true;
                                _crawlContext.IsCrawlStopRequested = true;
                                return;
                            }
                        }
                    }
                }

                // Retries network errors, and internal statuses above 399 other than 404 and 410,
                // when the decision maker allows it. For example, an internal 503 is retried,
                // while a 404 or an internal 302 falls through to completion.
                if ((hasNetworkError || (crawledPage.IsInternal && statusCode != null && statusCode != HttpStatusCode.OK && statusCode != HttpStatusCode.Gone && statusCode != HttpStatusCode.NotFound && (int)statusCode > 399)) 
                    && ShouldRecrawlPage(crawledPage))
                {
                    // A new queue entry carries over depth, flags, parent and redirect data so the
                    // retried request reports the same context as the original.
                    var retry = new PageToCrawl(crawledPage.Uri);
                    retry.CrawlDepth = crawledPage.CrawlDepth;
                    retry.IsInternal = crawledPage.IsInternal;
                    retry.IsRoot = crawledPage.IsRoot;
                    retry.IsRetry = true;
                    retry.RetryCount = crawledPage.RetryCount + 1;
                    retry.Source = crawledPage.Source;
                    retry.IsNofollow = crawledPage.IsNofollow;
                    retry.ExpectedLanguage = crawledPage.ExpectedLanguage;
                    retry.RetryAfter = crawledPage.RetryAfter;
                    retry.RetryCount = crawledPage.RetryCount;
                    retry.LastRequest = crawledPage.LastRequest;
                    retry.IsSubDomain = crawledPage.IsSubDomain;

                    // These are really important for completing the sub-source
                    retry.InHead = crawledPage.InHead;
                    retry.IsAsync = crawledPage.IsAsync;
                    retry.IsDeferred = crawledPage.IsDeferred;
                    retry.IsPrint = crawledPage.IsPrint;

                    retry.SitemapUrlHash = crawledPage.SitemapUrlHash;
                    retry.ParentUri = crawledPage.ParentUri;
                    retry.ParentUrl = crawledPage.ParentUrl;
                    retry.RedirectLoop = crawledPage.RedirectLoop;
                    retry.RedirectedToUri = crawledPage.RedirectedToUri;
                    retry.RedirectedToUrl = crawledPage.RedirectedToUrl;
                    retry.RedirectedToHash = crawledPage.RedirectedToHash;
                    retry.RedirectedFromHash = crawledPage.RedirectedFromHash;
                    retry.RedirectedFromUri = crawledPage.RedirectedFromUri;
                    retry.RedirectedFromUrl = crawledPage.RedirectedFromUrl;
                    retry.RedirectedFrom = crawledPage.RedirectedFrom;
                    retry.RedirectPosition = crawledPage.RedirectPosition;
                    retry.RedirectType = crawledPage.RedirectType;

                    // Completion is deferred: it fires when the retried request is finally
                    // processed.
                    _scheduler.Add(retry, false);
                    return;
                }

                // Unimportant URL - just fire completed
                FirePageCrawlCompletedEventAsync(crawledPage);
            }

            catch (OperationCanceledException)
            {

            }
            catch (Exception e)
            {
                // Errors still complete the page so it is counted and reaches listeners.
                Logger.Error(e, $"Error in {nameof(ProcessCrawledPage)} for {crawledPage?.Uri}");
                FirePageCrawlCompletedEventAsync(crawledPage);
            }
        }

        /// <summary>
        /// This brings the behaviour of Chrome redirects in line with Http redirects.
        ///
        /// If the page is the same as the url that it was redirected to,
        /// then treat that as a redirect loop.
        /// </summary>
        /// <param name="crawledPage"></param>
        protected void ProcessRedirect(CrawledPage crawledPage)
        {
            try
            {
                // Reads the Location header only when no redirect target was set already, for
                // example by the requester.
                if (crawledPage.RedirectedToUri == null)
                {
                    var redirectHeader = crawledPage.HttpWebResponse.Location;

                    if (redirectHeader.IsNullOrEmpty())
                    {
                        return;
                    }

                    Uri newRedirectedToUrl;

                    // An absolute http(s) value that fails to parse is glued onto the page's
                    // scheme and authority as a path.
                    if (redirectHeader.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
                    {
                        if (!Uri.TryCreate(redirectHeader, UriKind.Absolute, out newRedirectedToUrl))
                        {
                            redirectHeader = crawledPage.Uri.Scheme + "://" + crawledPage.Uri.Authority + redirectHeader;
                            newRedirectedToUrl = UriUtilities.Create(redirectHeader);
                        }
                    }
                    else if (!Uri.TryCreate(crawledPage.Uri, redirectHeader, out newRedirectedToUrl))
                    {
                        redirectHeader = crawledPage.Uri.Scheme + "://" + crawledPage.Uri.Authority + redirectHeader;
                        newRedirectedToUrl = UriUtilities.Create(redirectHeader);
                    }

                    if (newRedirectedToUrl == null)
                    {
                        return;
                    }

                    if (newRedirectedToUrl.Fragment.IsNotNullOrEmpty())
                    {
                        newRedirectedToUrl = UriUtilities.Create(newRedirectedToUrl.ToFullUrl());
                    }

                    crawledPage.RedirectedToUri = newRedirectedToUrl;
                    crawledPage.RedirectedToUrl = newRedirectedToUrl.ToFullUrl();
                    crawledPage.RedirectedToHash = crawledPage.RedirectedToUrl.GetInt64HashCode();

                    // A target equal to the page's own URL marks a redirect loop, and
                    // ShouldSchedulePageLink then refuses it.
                    if (crawledPage.RedirectedToUrl == crawledPage.Url)
                    {
                        crawledPage.RedirectLoop = true;
                    }
                }

                // Is this to prevent socket / protocol errors
                if (crawledPage.RedirectedToUri == null || !crawledPage.RedirectedToUri.Scheme.StartsWith("http"))
                {
                    return;
                }

                // A target that is already queued or crawled is not queued again.
                if (_scheduler.Exists(crawledPage.RedirectedToHash))
                {
                    return;
                }

                if (_scheduler.AlreadyCrawled(crawledPage.RedirectedToHash))
                {
                    return;
                }

                var isInternal = InternalHelper.IsInternal(_crawlContext.CrawlConfiguration, crawledPage.RedirectedToUri, out var isSubDomain);

                // External targets still go through the exclusion and tracking filters.
                if (!isInternal && ExcludeUri(crawledPage.RedirectedToUri))
                {
                    return;
                }

                var redirect = new PageToCrawl(crawledPage.RedirectedToUri);
                redirect.IsInternal = isInternal;
                redirect.IsSubDomain = isSubDomain;
                redirect.IsRoot = false;
                redirect.ParentUri = crawledPage.Uri;
                // A redirect target keeps the redirecting page's depth instead of going one
                // deeper, unless a fixed crawl depth is set.
                redirect.CrawlDepth = _crawlDepth == 0 ? crawledPage.CrawlDepth : _crawlDepth;
                // The back-link lets ProcessCrawledPage walk and complete the chain once the
                // target has been crawled.
                redirect.RedirectedFrom = crawledPage;
                redirect.RedirectedFromUri = crawledPage.Uri;
                redirect.RedirectPosition = crawledPage.RedirectPosition + 1;
                redirect.Source = crawledPage.Source;
                redirect.ExpectedLanguage = crawledPage.ExpectedLanguage;
                redirect.RedirectedFromHash = crawledPage.Uri.ToFullUrl().GetInt64HashCode();

                // Targets that are not HTML sources are handled as resources, which skips the
                // nofollow and parameter checks.
                if (ShouldSchedulePageLink(redirect, crawledPage, !redirect.IsHtmlSource()))
                {
                    _scheduler.Add(redirect, false);
                }
            }
            catch
            {
                // Ignored
            }
        }

        /// <summary>
        /// Detect any redirects for HTML content (meta-refresh and Refresh header)
        /// 
        /// This tells us a redirect occurs, we just need to add it in the right place.
        ///
        /// ProcessRedirect
        /// </summary>
        /// <param name="crawledPage"></param>
        /// <returns></returns>
        protected bool IsRedirect(CrawledPage crawledPage)
        {
            if (crawledPage.RedirectType != RedirectType.NoRedirect)
            {
                return true;
            }

            // Any status from 300 to 399 counts as a redirect, including ones without a usable
            // Location header.
            if (crawledPage.HttpWebResponse != null && (int)crawledPage.HttpWebResponse.StatusCode >= 300 && (int)crawledPage.HttpWebResponse.StatusCode <= 399)
            {
                crawledPage.RedirectType = RedirectType.HTTPHeader;
                return true;
            }

            if (crawledPage.HttpWebResponse?.StatusCode.IsOk() == true)
            {
                // Non 3xx HTTP Redirect but Refresh Header or META Refresh redirect
                if ((crawledPage.Content.HtmlDocument != null) && crawledPage.Content.HtmlDocument.Html.IsNotNullOrEmpty())
                {
                    // Only read when the response actually has HTML content.
                    var redirectUrl = crawledPage.RenderedDom.MetaRefreshUrl();

                    if (redirectUrl.IsNotNullOrEmpty())
                    {
                        var redirectedToUri = UriUtilities.Create(redirectUrl, crawledPage.Uri);

                        if (redirectedToUri != null)
                        {
                            crawledPage.RedirectedToUri = redirectedToUri;
                            crawledPage.RedirectedToUrl = redirectedToUri.ToFullUrl();
                            crawledPage.RedirectedToHash = crawledPage.RedirectedToUrl.GetInt64HashCode();
                            crawledPage.RedirectType = RedirectType.MetaTagRefresh;

                            // A refresh pointing back at the page itself marks a loop.
                            if (crawledPage.RedirectedToHash == crawledPage.UriHash)
                            {
                                crawledPage.RedirectLoop = true;
                            }
                        }
                    }
                }

                // The Refresh header is consulted only when no meta refresh target was found.
                if (crawledPage.RedirectType == RedirectType.NoRedirect)
                {
                    var headerValue = crawledPage.HttpWebResponse.GetResponseHeader("Refresh");

                    if (headerValue.IsNotNullOrEmpty())
                    {
                        // For "5; url=/next" the second part, trimmed, is "url=/next", which
                        // resolves to /next on the page's host. A header with a single part is
                        // ignored.
                        var pairs = headerValue.Split(new []{ ';'}, StringSplitOptions.RemoveEmptyEntries);

                        if (pairs.Length > 1)
                        {
                            var pair = pairs[1].Trim();
                            if (pair.StartsWith("url="))
                            {
                                var redirectedToUri = UriUtilities.Create(pair.Replace("url=", string.Empty).Trim(), crawledPage.Uri);

                                if (redirectedToUri != null)
                                {
                                    crawledPage.RedirectedToUri = redirectedToUri;
                                    crawledPage.RedirectedToUrl = redirectedToUri.ToFullUrl();
                                    crawledPage.RedirectedToHash = crawledPage.RedirectedToUrl.GetInt64HashCode();
                                    crawledPage.RedirectType = RedirectType.HTTPHeaderRefresh;

                                    if (crawledPage.RedirectedToHash == crawledPage.UriHash)
                                    {
                                        crawledPage.RedirectLoop = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Differences between Chrome and PageRequester means this is the most sensible seeming place to handle it.
        /// Some day this could change of course.
        /// </summary>
        /// <exception cref="OperationCanceledException"></exception>
        protected void ThrowIfCancellationRequested()
        {
            // Throws only when a source exists and is cancelled. ProcessCrawledPage catches the
            // exception to abandon the page silently.
            if (_crawlContext.CancellationTokenSource != null && _crawlContext.CancellationTokenSource.IsCancellationRequested)
            {
                _crawlContext.CancellationTokenSource.Token.ThrowIfCancellationRequested();
            }
        }

        protected bool PageSizeIsAboveMax(CrawledPage crawledPage)
        {
            var isAboveMax = false;

            // A limit of zero or less disables the size check.
            if (_crawlContext.CrawlConfiguration.MaxPageSizeInBytes > 0)
            {
                if (crawledPage.Content.DataLength > _crawlContext.CrawlConfiguration.MaxPageSizeInBytes)
                {
                    isAboveMax = true;
                }
            }

            return isAboveMax;
        }

        protected bool ShouldCrawlPageLinks(CrawledPage crawledPage)
        {
            var decision = _crawlDecisionMaker.ShouldCrawlPageLinks(crawledPage, _crawlContext);

            SignalCrawlStopIfNeeded(decision);

            return decision.Allow;
        }

        /// <summary>
        /// Only internal, non-root pages with a path other than "/" are checked. With parameter
        /// crawling off, any query is rejected when the allow-list is empty. Otherwise every
        /// parameter name must be on the list: with {page, sort}, "?page=2&amp;sort=a" passes and
        /// "?page=2&amp;id=5" fails.
        /// </summary>
        protected bool ShouldCrawlParameterizedUrl(PageToCrawl pageToCrawl)
        {
            if (!pageToCrawl.IsRoot 
                && pageToCrawl.IsInternal 
                && pageToCrawl.Uri.PathAndQuery != "/")
            {
                var query = pageToCrawl.Uri.Query;

                if (!_crawlContext.CrawlConfiguration.ShouldCrawlParameters)
                {
                    if (query.IsNotNullOrEmpty())
                    {
                        if (_parametersLookup.Count > 0)
                        {
                            // The query is lowercased to match the lowercased allow-list, and the
                            // leading '?' is removed first.
                            var queryParameters = HttpUtility.ParseQueryString(query.Substring(1).ToLower());

                            // If we've got more parameters than the include list, then it's always false
                            if (queryParameters.Count > _parametersLookup.Count)
                            {
                                return false;
                            }
                            
                            for (var i = 0; i < queryParameters.Keys.Count; i++)
                            {
                                string key = queryParameters.Keys[i];
                                if (!_parametersLookup.ContainsKey(key))
                                {
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The root and "/" are always allowed. Any other path must avoid every exclude rule and
        /// match the include rules, and both are tested against path plus query.
        /// </summary>
        protected bool ShouldCrawlIncludeOrExcluedUrl(PageToCrawl pageToCrawl)
        {
            if (!pageToCrawl.IsRoot 
                && pageToCrawl.Uri.PathAndQuery != "/")
            {
                if (_excludedUrlsLookup.IsPathMatch(pageToCrawl.Uri.PathAndQuery))
                {
                    return false;
                }

                if (!_includedUrlsLookup.IsPathMatch(pageToCrawl.Uri.PathAndQuery))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true if the page to crawl is allowed to be crawled, false if it isn't.
        ///
        /// When used after downloading the content, can set CrawlContext.StopCrawl if
        /// max crawled pages reached.
        /// </summary>
        /// <param name="pageToCrawl"></param>
        /// <param name="crawledPage"></param>
        /// <returns></returns>
        protected bool ShouldCrawlPage(PageToCrawl pageToCrawl, CrawledPage crawledPage = null)
        {
            if (_maximumPagesToCrawlLimitReached)
            {
                return false;
            }

            var decision = _crawlDecisionMaker.ShouldCrawlPage(crawledPage, pageToCrawl, _crawlContext);

            // Excluded pages return before any stop signalling or robots checks.
            if (decision.Excluded)
            {
                return false;
            }

            if (decision.MaximumUrlsReached)
            {
                _maximumPagesToCrawlLimitReached = true;
            }

            SignalCrawlStopIfNeeded(decision);

            if (!decision.Allow)
            {
                return false;
            }
            
            if (pageToCrawl.IsInternal)
            {
                // Robots rules apply when directives are respected or when disallowed URLs are not
                // to be crawled.
                if (_crawlContext.CrawlConfiguration.RespectRobotsDirectives || !_crawlContext.CrawlConfiguration.CrawlDisallowedUrls)
                {
                    var userAgentString = string.Intern(_crawlContext.CrawlConfiguration.RobotsDotTextUserAgentString);

                    if (_robotsDotText != null)
                    {
                        string uniqueRulesFoundStr;
                        var urlToCheck = pageToCrawl.Uri.ToFullUrl();
                        
                        var allowUrl = true;
                        
                        if (pageToCrawl.IsRoot)
                        {
                            // We don't artificially want to disallow the landing page.

                            var finalUrlToCheck = urlToCheck.EndsWith("/") ? urlToCheck + "aaaaa" : pageToCrawl.Uri.OriginalString + "/aaaaa";
                            var uriToCheck = UriUtilities.Create(finalUrlToCheck);


                            var check = _crawlContext.CrawlConfiguration.SubdomainsTreatedAsInternal ? _robotsDotText.IsUrlAllowed(uriToCheck, _crawlContext.CrawlConfiguration, userAgentString, true, out uniqueRulesFoundStr) :
                                                                                                                            _robotsDotText.IsUrlAllowed(finalUrlToCheck, userAgentString, out uniqueRulesFoundStr);

                            // If we're going to ignore robots.txt if root URL test fails, then skip the whole
                            // rest of the robots checking business, as we won't be using it.
                            if (_crawlContext.CrawlConfiguration.IgnoreRobotsDotTextIfRootDisallowed && !check)
                            {
                                allowUrl = true;
                                // Dropping the rules makes every later internal page skip robots
                                // checks for the rest of this instance's life.
                                _robotsDotText = null;
                            }
                        }
                        else
                        {
                            if (_crawlContext.CrawlConfiguration.SubdomainsTreatedAsInternal)
                            {
                                allowUrl = _robotsDotText.IsUrlAllowed(pageToCrawl.Uri, _crawlContext.CrawlConfiguration, userAgentString, true, out uniqueRulesFoundStr);
                            }
                            else
                            {
                                allowUrl = _robotsDotText.IsUrlAllowed(urlToCheck, userAgentString, out uniqueRulesFoundStr);
                            }

                            if (!allowUrl)
                            {
                                // Passes the matching robots rules along so the report can show
                                // why the page was blocked.
                                FirePageCrawlDisallowedEventAsync(pageToCrawl, "Disallowed by robots.txt file", uniqueRulesFoundStr);
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
            
            // External non-HTML sources, such as images, are always allowed so their status can be
            // checked.
            if (!pageToCrawl.IsHtmlSource())
            {
                return true; // Allow external non HTML source.
            }

            // Don't crawl external if not enabled
            return ShouldCrawlExternalUrl(pageToCrawl);
        }

        /// <summary>
        /// Checks in order: everything is denied when no external-related option is on; AMP and
        /// hreflang links are allowed by their own options; subdomains follow SubDomainUrls; other
        /// hosts follow ExternalUrls. An exception here allows the page.
        /// </summary>
        private bool ShouldCrawlExternalUrl(PageToCrawl pageToCrawl)
        {
            try
            {
                if (!_crawlContext.CrawlConfiguration.ExternalUrls 
                    && !_crawlContext.CrawlConfiguration.SubDomainUrls 
                    && !_crawlContext.CrawlConfiguration.InternationalAnalysis
                    && !_crawlContext.CrawlConfiguration.CrawlAmpUrls)
                {
                    return false;
                }

                if (pageToCrawl.Source == UriSource.AMP_HTML_Link && _crawlContext.CrawlConfiguration.CrawlAmpUrls)
                {
                    return true;
                }

                if ((pageToCrawl.Source == UriSource.HreflangHTTPHeader || pageToCrawl.Source == UriSource.HreflangLink || pageToCrawl.Source == UriSource.XMLSitemapHreflang) && 
                    _crawlContext.CrawlConfiguration.InternationalAnalysis)
                {
                    return true;
                }

                if (!_crawlContext.CrawlConfiguration.SubDomainUrls && pageToCrawl.IsSubDomain)
                {
                    return false;
                }

                if (_crawlContext.CrawlConfiguration.SubDomainUrls && pageToCrawl.IsSubDomain)
                {
                    return true;
                }

                if (!_crawlContext.CrawlConfiguration.ExternalUrls)
                {
                    return false;
                }
            }
            catch
            {
                
            }

            return true;
        }

        private void InitRootHost()
        {
            var originalHost = _crawlContext.CrawlConfiguration.Tld;

            if (originalHost.IsNullOrEmpty())
            {
                return;
            }

            var uri = UriUtilities.Create(_crawlContext.CrawlConfiguration.Url);

            var domain = uri.Host.Replace(originalHost, string.Empty).Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
            _rootDomain = domain;
            _rootDomainUri = UriUtilities.Create($"{uri.Scheme}://{domain}{originalHost}");
        }

        protected bool ShouldRecrawlPage(CrawledPage crawledPage)
        {
            var decision = _crawlDecisionMaker.ShouldRecrawlPage(crawledPage, _crawlContext);

            if (decision.Allow)
            {
                // Reset to zero first, so a missing or unreadable Retry-After header means no
                // wait.
                crawledPage.RetryAfter = decimal.Zero;

                var retryResponse = crawledPage.HttpWebResponse;

                if (retryResponse?.Headers != null)
                {
                    var retryAfter = crawledPage.HttpWebResponse.GetResponseHeader("Retry-After");
                    if (!string.IsNullOrEmpty(retryAfter))
                    {
                        DateTime date;
                        double dateEpoch;

                        // A Retry-After date 90 seconds after LastRequest gives 90. Without a
                        // LastRequest, or when the value is not a date, it is read as a plain
                        // number of seconds.
                        if (crawledPage.LastRequest != null && DateTime.TryParse(retryAfter, out date))
                        {
                            crawledPage.RetryAfter = (decimal) (date - crawledPage.LastRequest).Value.TotalSeconds;
                        }
                        else if (double.TryParse(retryAfter, out dateEpoch))
                        {
                            crawledPage.RetryAfter = (decimal) dateEpoch;
                        }
                    }
                }
            }

            // Runs whether or not the retry is allowed, so a decision can stop the crawl even when
            // it refuses the retry.
            SignalCrawlStopIfNeeded(decision);

            return decision.Allow;
        }

        private void InitNonDownloadbleFileExtensions()
        {

            {
                // URLs with these extensions get a status-only or resource request instead of a
                // full page request, unless the HTML list matched first.
                _nonDownloadbleFileExtensions = new HashSet<string>
                (
                    new[]
                    {
                        // Not Downloadable
                        ".exe", ".zip", ".dmg", ".pkg", ".msi", ".mp4", ".mp3", ".flv", ".pdf",
                        ".doc", ".docx", ".xls", ".xlsx", ".key", ".ppt", ".pptx", ".txt", ".csv", ".js", ".json", ".css",
                        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tiff", ".dat", ".hex", ".bak", ".db", ".log", ".sql", ".svg"
                    }
                );
            }
        }

        private void InitHtmlFileExtensions()
        {
            {
                _htmlFileExtensions = new HashSet<string>
                (
                    new[]
                    {
                        // HTML
                        ".html", ".htm",
                        ".asp", ".aspx", ".asa", ".php", ".axd", ".asx", ".asmx", ".ashx", ".xhtml", ".jhtml", ".shtml", ".jsp",
                        ".jspx", ".wss", ".do", ".action", ".pl", ".php4", ".php3", ".phtml",
                        ".py", ".rb", ".rhtml", ".shtml", ".cfm", ".yaws", ".htmlx", ".cf", ".cfml",
                        ".cgi", ".dna", ".uts", ".wf", ".mvc"
                    }
                );
            }
        }

        /// <summary>
        /// Chooses the request kind: resources and external pages get status-only or resource
        /// requests, external hreflang and AMP pages a full resource request, and internal pages a
        /// full page request unless their extension marks them as files. Oversized content is
        /// dropped, and the queued page's fields are mapped onto the result.
        /// </summary>
        protected CrawledPage CrawlThePage(PageToCrawl pageToCrawl)
        {
            pageToCrawl.IsRetry = false;

            CrawledPage crawledPage;

            var isHrefLangLink = pageToCrawl.Source == UriSource.HreflangHTTPHeader || pageToCrawl.Source == UriSource.HreflangLink || pageToCrawl.Source == UriSource.XMLSitemapHreflang;
            var isAmpLink = pageToCrawl.Source == UriSource.AMP_HTML_Link;
            
            if (pageToCrawl.IsInternal || isHrefLangLink || isAmpLink)
            {
                // A non-HTML source is a resource. Front-end audits always fetch it in full.
                // Otherwise internal resources use a status request when the site accepts those.
                if (!pageToCrawl.IsHtmlSource())
                {
                    // A resource that requires auditing - so we HAVE to make a GET request.
                    if (_crawlContext.CrawlConfiguration.DoFrontEndAudit)
                    {
                        crawledPage = _pageRequester.MakeResourceRequest(pageToCrawl.Uri, ShouldDownloadPageContentWrapper, false);
                    }
                    else if (pageToCrawl.IsInternal && _crawlContext.CrawlConfiguration.AcceptsHeadRequests)
                    {
                        crawledPage = _pageRequester.MakeHttpStatusRequest(pageToCrawl.Uri, true, pageToCrawl.IsInternal);
                    }
                    else
                    {
                        crawledPage = _pageRequester.MakeResourceRequest(pageToCrawl.Uri, ShouldDownloadPageContentWrapper, pageToCrawl.IsInternal);
                    }
                }
                // An external HREFLANG link means we will have to make a full (and not a HEAD) request
                else if (!pageToCrawl.IsInternal && _crawlContext.CrawlConfiguration.InternationalAnalysis && isHrefLangLink)
                {
                    crawledPage = _pageRequester.MakeResourceRequest(pageToCrawl.Uri, ShouldDownloadPageContentWrapper, pageToCrawl.IsInternal);
                }
                else if (!pageToCrawl.IsInternal && _crawlContext.CrawlConfiguration.CrawlAmpUrls && isAmpLink)
                {
                    crawledPage = _pageRequester.MakeResourceRequest(pageToCrawl.Uri, ShouldDownloadPageContentWrapper, pageToCrawl.IsInternal);
                }
                else if (!pageToCrawl.IsInternal)
                {
                    // Any other external page reached here only needs its status.
                    crawledPage = _pageRequester.MakeHttpStatusRequest(pageToCrawl.Uri, true, pageToCrawl.IsInternal);
                }
                else
                {
                    // /report.pdf gives ".pdf", which is not in the HTML list but is in the other
                    // one, so it is not downloaded. /page.php and extensionless paths such as
                    // /about are downloaded, and so are unknown extensions such as /file.xyz.
                    string extension = string.Intern(Path.GetExtension(pageToCrawl.Uri.AbsolutePath)?.ToLower());

                    bool shouldDownloadUrl = true;

                    // Switched this to an allow list rather than a deny list
                    if (!string.IsNullOrEmpty(extension) && extension != "/")
                    {
                        // We want to test extensions that we map to HTML first, so that we don't get false positives.
                        shouldDownloadUrl = _htmlFileExtensions.Contains(extension);

                        if (!shouldDownloadUrl)
                        {
                            shouldDownloadUrl = _nonDownloadbleFileExtensions.Contains(extension) == false;
                        }
                    }

                    if (!shouldDownloadUrl)
                    {
                        // Use a Head request instead of a GET for non-downloadable pages to save bandwidth

                        // NOTE: IsInternal will always be true in here
                        if (pageToCrawl.IsInternal && _crawlContext.CrawlConfiguration.AcceptsHeadRequests && !_crawlContext.CrawlConfiguration.DoFrontEndAudit)
                        {
                            crawledPage = _pageRequester.MakeHttpStatusRequest(pageToCrawl.Uri, true, pageToCrawl.IsInternal);
                        }
                        else
                        {
                            crawledPage = _pageRequester.MakeResourceRequest(pageToCrawl.Uri, ShouldDownloadPageContentWrapper, pageToCrawl.IsInternal);
                        }
                    }
                    else
                    {
                        // Request the HTML page.
                        bool allowRenderWait = true;

                        // Only wait on web vitals on N% of pages. or apply none if WebVitals are turned off
                        if (_crawlContext.CrawlConfiguration.CrawlerType == CrawlerType.Browser && _crawlContext.CrawlConfiguration.DoFrontEndAudit && _crawlContext.CrawlConfiguration.WebVitalsSample != 0)
                        {
                            if (_webVitalUrls > 2 && _webVitalUrls % _crawlContext.CrawlConfiguration.WebVitalsSample != 0)
                            {
                                allowRenderWait = false;
                            }

                            _webVitalUrls++;
                        }

                        crawledPage = _pageRequester.MakeRequest(pageToCrawl.Uri, _websiteAuditCrawl, ShouldDownloadPageContentWrapper, pageToCrawl.Source, GetAcceptLanguage(pageToCrawl), pageToCrawl.IsInternal, allowRenderWait);
                    }
                    
                    // Hack for bad MIME types when the extension indicated a non-HTML file, and the downloaded content is HTML.
                    if (!shouldDownloadUrl && pageToCrawl.IsInternal)
                    {
                        // If a URL whose extension suggested a file comes back as successful HTML,
                        // it is fetched again as a full page, without the render wait.
                        if (crawledPage.HttpWebResponse != null
                            && crawledPage.HttpWebResponse.StatusCode.IsOk()
                            && crawledPage.IsHtml())
                        {
                            crawledPage = _pageRequester.MakeRequest(pageToCrawl.Uri, _websiteAuditCrawl,
                                                                        ShouldDownloadPageContentWrapper, pageToCrawl.Source, GetAcceptLanguage(pageToCrawl), pageToCrawl.IsInternal, false);
                        }
                    }
                }
            }
            else
            {
                // External link - make a status request instead
                bool allowRetries = !pageToCrawl.IsInternal || (pageToCrawl.IsInternal && _crawlContext.CrawlConfiguration.AcceptsHeadRequests);
                crawledPage = _pageRequester.MakeHttpStatusRequest(pageToCrawl.Uri, allowRetries, pageToCrawl.IsInternal);
            }
            
            if (crawledPage == null)
            {
                return null;
            }

            // Oversized content is replaced with empty content while the response and status are
            // kept, so the page still reports but is not parsed.
            if (_crawlContext.CrawlConfiguration.MaxPageSizeInBytes > 0 && crawledPage.Content?.DataLength > _crawlContext.CrawlConfiguration.MaxPageSizeInBytes)
            {
                crawledPage.Content = new PageContent();
            }

            // Fills in the crawled page from the queued entry, such as id, depth, parent and
            // flags, before ProcessPage sees it.
            Map(pageToCrawl, crawledPage);

            return crawledPage;
        }

        private string GetAcceptLanguage(PageToCrawl pageToCrawl)
        {
            string acceptLanguage = _crawlContext.CrawlConfiguration.AcceptLanguage;

            // Per-URL languages apply only to international analysis with a language list.
            // Otherwise every request uses the single configured value.
            if (_crawlContext.CrawlConfiguration.InternationalAnalysis && _crawlContext.CrawlConfiguration.AcceptLanguages.HasItems())
            {
                acceptLanguage = _acceptedLanguageLookup.LanguageCode(pageToCrawl.Uri);
            }
            
            return acceptLanguage;
        }

        /// <summary>
        /// Originally we wanted every redirect to have its own URL.
        /// However this caused exponential growth of page URLs, so now we don't map them but we do track them
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        protected void MapRedirect(CrawledPage src, CrawledPage dest)
        {
            dest.Id = src.Id;
            dest.CrawlDepth = src.CrawlDepth;

            // Only copy this over if the downloaded URL somehow lost it - seemed to happen on SSL mismatches?
            if (dest.Source == UriSource.NoSource)
            {
                dest.Source = src.Source;
            }

            dest.SitemapUrlHash = src.SitemapUrlHash;

            if (dest.ParentUri == null)
            {
                dest.ParentUri = src.ParentUri;
            }

            if (string.IsNullOrEmpty(dest.ParentUrl))
            {
                dest.ParentUrl = src.ParentUrl;
            }

            // Internal status is recomputed from the hop's own URI, so a hop on another host is
            // classified by its own address.
            dest.IsInternal = InternalHelper.IsInternal(_crawlContext.CrawlConfiguration, dest.Uri, out var isSubDomain);
            dest.IsSubDomain = isSubDomain;

            dest.IsRoot = false;
            dest.ExpectedLanguage = src.ExpectedLanguage;

            dest.IsRoot = src.IsRoot;
            dest.IsNofollow = src.IsNofollow;
            dest.IsDeferred = src.IsDeferred;
            dest.IsAsync = src.IsAsync;
            dest.LastRequest = src.LastRequest;
        }

        /// <summary>
        /// Redirect fields are copied only where the crawled page lacks them, so values set by the
        /// requester win. Identity, depth, retry and resource flags are always overwritten, and the
        /// internal flag is recomputed from the crawled page's URI.
        /// </summary>
        protected void Map(PageToCrawl src, CrawledPage dest)
        {
            dest.Id = src.Id;

            // Only copy this over if the downloaded URL somehow lost it - seemed to happen on SSL mismatches?
            if (dest.Source == UriSource.NoSource)
            {
                dest.Source = src.Source;
            }

            dest.SitemapUrlHash = src.SitemapUrlHash;

            if (dest.ParentUri == null)
            {
                dest.ParentUri = src.ParentUri;
            }

            if (string.IsNullOrEmpty(dest.ParentUrl))
            {
                dest.ParentUrl = src.ParentUrl;
            }
            
            if (!dest.RedirectLoop)
            {
                dest.RedirectLoop = src.RedirectLoop;
            }

            if (dest.RedirectedToUri == null)
            {
                dest.RedirectedToUri = src.RedirectedToUri;
            }

            if (string.IsNullOrEmpty(dest.RedirectedToUrl))
            {
                dest.RedirectedToUrl = src.RedirectedToUrl;
            }

            if (dest.RedirectedToHash == 0)
            {
                dest.RedirectedToHash = src.RedirectedToHash;
            }

            if (dest.RedirectedFromHash == 0)
            {
                dest.RedirectedFromHash = src.RedirectedFromHash;
            }

            if (dest.RedirectedFromUri == null)
            {
                dest.RedirectedFromUri = src.RedirectedFromUri;
            }

            if (string.IsNullOrEmpty(dest.RedirectedFromUrl))
            {
                dest.RedirectedFromUrl = src.RedirectedFromUrl;
            }

            if (dest.RedirectedFrom == null)
            {
                dest.RedirectedFrom = src.RedirectedFrom;
            }

            if (dest.RedirectPosition == 0)
            {
                dest.RedirectPosition = src.RedirectPosition;
            }
            
            dest.ExpectedLanguage = src.ExpectedLanguage;
            dest.IsRoot = src.IsRoot;
            dest.IsInternal = InternalHelper.IsInternal(_crawlContext.CrawlConfiguration, dest.Uri, out var isSubDomain);
            dest.IsSubDomain = isSubDomain;
            dest.IsNofollow = src.IsNofollow;
            dest.CrawlDepth = src.CrawlDepth;
            dest.IsRetry = src.IsRetry;
            dest.RetryAfter = src.RetryAfter;
            dest.RetryCount = src.RetryCount;
            dest.LastRequest = src.LastRequest;

            dest.InHead = src.InHead;
            dest.IsAsync = src.IsAsync;
            dest.IsDeferred = src.IsDeferred;
            dest.IsPrint = src.IsPrint;
        }
        
        /// <summary>
        /// Also sets ParsedLinks on the page, but the caller then replaces that list with the
        /// merged one.
        /// </summary>
        protected void AddAllUrisToPageLinks(CrawledPage crawledPage, List<ParsedUri> parsedUris)
        {
            var allUris = _hyperLinkParser.GetAllUris(crawledPage);

            // We can access the HTML links through the crawled page
            crawledPage.HtmlLinks = allUris.HtmlLinks;
            crawledPage.ParsedLinks = allUris.ParsedUris;

            parsedUris.AddRange(allUris.ParsedUris);
        }

        protected void AddAmpParsedLinks(CrawledPage crawledPage, List<ParsedUri> parsedUris)
        {
            parsedUris.AddRange(_hyperLinkParser.GetAmpUris(crawledPage));
        }

        protected void AddHreflangParsedLinks(CrawledPage crawledPage, List<ParsedUri> parsedUris)
        {
            parsedUris.AddRange(_hyperLinkParser.GetHreflangUris(crawledPage));
        }

        protected void AddResourceParsedLinks(CrawledPage crawledPage, List<ParsedUri> parsedUris)
        {
            parsedUris.AddRange(_hyperLinkParser.GetResourceUris(crawledPage));
        }

        /// <summary>
        /// Turns the page's parsed links, plus browser-captured resources, into queued pages.
        /// Disallowed links are flagged DontCrawl in the resource branch. The page's completion
        /// event fires only after the queue additions, followed by one completion per accepted
        /// resource.
        /// </summary>
        protected void SchedulePageLinks(CrawledPage crawledPage, bool shouldCrawlResources, bool addToQueue)
        {
            if (crawledPage.ParsedLinks == null)
            {
                return;
            }

            // Sample crawls shuffle the order so the per-depth caps do not always keep the first
            // links on a page.
            var shuffledParsedLinks = ShuffleParsedLinksIfSampleCrawl(crawledPage);
    
            var pageTocrawl = new List<PageToCrawl>();
            
            var urlsToFireCompletionFor = new List<CrawledPage>();

            var isBrowser = _crawlContext.CrawlConfiguration.CrawlerType == CrawlerType.Browser;

            if (shouldCrawlResources)
            {
                // Copied to a list so the page's own collection can be replaced at the end without
                // affecting this loop.
                var resources = crawledPage.Resources?.ToList() ?? new List<CrawledPage>(0);

                var filteredResources = new List<CrawledPage>(resources.Count);

                var resourceUrlLookup = new HashSet<long>();

                // True when any one resource analysis is off. When every analysis is on, both
                // resource filters accept everything.
                bool filterResources = !_crawlContext.CrawlConfiguration.DoImageAnalysis ||
                                       !_crawlContext.CrawlConfiguration.DoCssAnalysis ||
                                       !_crawlContext.CrawlConfiguration.DoJavaScriptAnalysis ||
                                       !_crawlContext.CrawlConfiguration.DoIframeAnalysis ||
                                       !_crawlContext.CrawlConfiguration.DoAudioAnalysis ||
                                       !_crawlContext.CrawlConfiguration.DoVideoAnalysis ||
                                       !_crawlContext.CrawlConfiguration.DoFontAnalysis ||
                                       !_crawlContext.CrawlConfiguration.DoPluginsAnalysis;

                // Add Chrome resources
                if (isBrowser)
                {
                    for (var i = 0; i < resources.Count; i++)
                    {
                        var resource = resources[i];

                        try
                        {
                            if (resourceUrlLookup.Contains(resource.UriHash))
                            {
                                continue;
                            }

                            // Retags the source by initiator or content type so the source filter
                            // below treats these captured requests like parsed images or scripts.
                            if (resource?.ChromeRequestEntry?.Initiator != null && resource.ChromeRequestEntry.Initiator.LineNumber == 0d)
                            {
                                resource.Source = UriSource.Script;
                            }
                            else if (ContentTypeSniffer.Sniff(resource?.HttpWebResponse?.ContentType) == ContentType.Image)
                            {
                                resource.Source = UriSource.StyleSheetImage;
                            }

                            resourceUrlLookup.Add(resource.UriHash);

                            bool isInternalCheck = InternalHelper.IsInternal(_crawlContext.CrawlConfiguration, resource.Uri, out var isSubDomain);

                            // For a page whose CrawlSource is not NoSource, internal resources and
                            // links are not scheduled; only external ones go on.
                            if (crawledPage.CrawlSource != UriSource.NoSource && isInternalCheck)
                            {
                                continue;
                            }

                            if (!isInternalCheck && ExcludeUri(resource.Uri))
                            {
                                continue;
                            }

                            if (IsResourceSource(resource.Source))
                            {
                                if (!ShouldScheduleDownloadedResource(filterResources, resource.Source))
                                {
                                    continue;
                                }

                                if (!ShouldScheduleDownloadedResource(filterResources, resource.HttpWebResponse))
                                {
                                    continue;
                                }

                                filteredResources.Add(resource);

                                // Already crawled, for example as a sitemap entry: the resource
                                // stays on the page but is not queued or completed again.
                                if (!_scheduler.AddCrawled(resource, true))
                                {
                                    // Processed URL already crawled (e.g. it was sitemap item) - don't process/send to queue
                                    continue;
                                }

                                if (!ShouldSchedulePageLink(resource, crawledPage, true))
                                {
                                    filteredResources.Remove(resource);
                                    continue;
                                }

                                // These resources complete after the page itself, each one bumping
                                // the scheduler's processed count.
                                urlsToFireCompletionFor.Add(resource);
                            }
                        }
                        catch
                        {
                            // Sometimes scheduling Uri pages was bombing out, e.g. !mailto: type links
                        }
                    }
                }

                foreach (var uriToCrawlLink in shuffledParsedLinks)
                {
                    if (uriToCrawlLink.Uri == null)
                    {
                        continue;
                    }

                    // The lookup shared with the resources above drops links that repeat a
                    // captured resource or an earlier link.
                    var hashLink = uriToCrawlLink.Uri.ToFullUrl().GetInt64HashCode();

                    if (resourceUrlLookup.Contains(hashLink))
                    {
                        continue;
                    }

                    resourceUrlLookup.Add(hashLink);

                    try
                    {
                        bool isInternalCheck = InternalHelper.IsInternal(_crawlContext.CrawlConfiguration, uriToCrawlLink.Uri, out var isSubDomain);

                        if (crawledPage.CrawlSource != UriSource.NoSource && isInternalCheck) 
                        {
                            uriToCrawlLink.DontCrawl = true;
                            continue;
                        }

                        if (!isInternalCheck && ExcludeUri(uriToCrawlLink.Uri))
                        {
                            uriToCrawlLink.DontCrawl = true;
                            continue;
                        }

                        bool isResource = IsResourceSource(uriToCrawlLink.Source);

                        if (isResource && !ShouldScheduleDownloadedResource(filterResources, uriToCrawlLink.Source))
                        {
                            uriToCrawlLink.DontCrawl = true;
                            continue;
                        }

                        var page = new PageToCrawl(uriToCrawlLink.Uri);

                        // Links already known to the scheduler are skipped silently, without the
                        // DontCrawl flag.
                        if (!_scheduler.DoesExist(page))
                        {
                            page.ParentUri = crawledPage.Uri;
                            // Children go one level deeper than the page unless a fixed crawl
                            // depth is set.
                            page.CrawlDepth = _crawlDepth == 0 ? crawledPage.CrawlDepth + 1 : _crawlDepth;
                            page.IsInternal = isInternalCheck;
                            page.IsRoot = false;
                            page.Source = uriToCrawlLink.Source;
                            page.IsNofollow = uriToCrawlLink.IsNofollow;
                            page.ExpectedLanguage = uriToCrawlLink.ExpectedLanguage;

                            page.InHead = uriToCrawlLink.InHead;
                            page.IsAsync = uriToCrawlLink.IsAsync;
                            page.IsDeferred = uriToCrawlLink.IsDeferred;
                            page.IsPrint = uriToCrawlLink.IsPrint;

                            if (ShouldSchedulePageLink(page, crawledPage, isResource))
                            {
                                pageTocrawl.Add(page);
                            }
                            else
                            {
                                uriToCrawlLink.DontCrawl = true;
                            }
                        }
                    }
                    catch
                    {
                        // Sometimes scheduling Uri pages was bombing out, e.g. !mailto: type links
                    }
                }

                // The page's resource list is replaced only when at least one resource survived;
                // otherwise the original list stays.
                if (filteredResources.Count > 0)
                {
                    crawledPage.Resources = filteredResources;
                }

                resourceUrlLookup.Clear();
                resourceUrlLookup = null;
            }
            else
            {
                // Only regular URLs
                foreach (var uriToCrawlLink in shuffledParsedLinks)
                {
                    if (uriToCrawlLink.Uri == null)
                    {
                        continue;
                    }

                    // Without resource analysis, resource links are ignored entirely rather than
                    // flagged.
                    if (IsResourceSource(uriToCrawlLink.Source))
                    {
                        continue;
                    }
                    
                    try
                    {
                        bool isInternalCheck = InternalHelper.IsInternal(_crawlContext.CrawlConfiguration, uriToCrawlLink.Uri, out var isSubDomain);

                        if (!isInternalCheck && ExcludeUri(uriToCrawlLink.Uri))
                        {
                            continue;
                        }

                        var page = new PageToCrawl(uriToCrawlLink.Uri);

                        if (_scheduler.DoesExist(page))
                        {
                            continue;
                        }

                        page.ParentUri = crawledPage.Uri;
                        page.CrawlDepth = _crawlDepth == 0 ? crawledPage.CrawlDepth + 1 : _crawlDepth;
                        page.IsInternal = isInternalCheck;
                        page.IsRoot = false;
                        page.Source = uriToCrawlLink.Source;
                        page.IsNofollow = uriToCrawlLink.IsNofollow;
                        page.ExpectedLanguage = uriToCrawlLink.ExpectedLanguage;
                        
                        if (!ShouldSchedulePageLink(page, crawledPage, false))
                        {
                            continue;
                        }

                        pageTocrawl.Add(page);
                    }
                    catch
                    {
                        // Sometimes scheduling Uri pages was bombing out, e.g. !mailto: type links
                    }
                }
            }

            // Add to queue
            if (pageTocrawl.Count > 0)
            {
                // The first, inline page uses addToQueue, which sends its links to the scheduler's
                // memory instead of AddRange.
                if (addToQueue)
                {
                    _scheduler.AddRangeToMemory(pageTocrawl);
                }
                else
                {
                    _scheduler.AddRange(pageTocrawl);
                }
            }

            pageTocrawl.Clear();
            pageTocrawl = null;
            
            // All this need to be AFTER the queue add or we could be hitting a race condition

            FirePageCrawlCompletedEventAsync(crawledPage);
            
            // Each accepted browser resource bumps the processed count by hand before its
            // completion.
            for (var i = 0; i < urlsToFireCompletionFor.Count; i++)
            {
                _scheduler.ManualIncrementProcessed();
                FirePageCrawlCompletedEventAsync(urlsToFireCompletionFor[i]);
            }

            urlsToFireCompletionFor?.Clear();
            urlsToFireCompletionFor = null;
        }

        /// <summary>
        /// Returns TRUE if an excluded URL - serves as a funnel for a single log point.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        private bool ExcludeUri(Uri uri)
        {
            // Front-end audits keep every URL, including third-party ones, because their resources
            // are part of the audit.
            if (_crawlContext.CrawlConfiguration.DoFrontEndAudit)
            {
                return false;
            }

            if (_externalUrlExclusionHandler.IsExcluded(uri))
            {
                return true;
            }

            if (_thirdPartyTrackingDecisionMaker.Disallow(uri)) {
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Rejects a source only when filtering is on and the matching analysis is off. For
        /// example, with image analysis off, ImageTag, srcset and favicon sources are dropped.
        /// </summary>
        private bool ShouldScheduleDownloadedResource(bool filterResources, UriSource source)
        {
            if (!filterResources)
            {
                return true;
            }

            if (!_crawlContext.CrawlConfiguration.DoImageAnalysis)
            {
                if (
                    source == UriSource.IconImage ||
                    source == UriSource.ImageTag ||
                    source == UriSource.ImageSrcSet ||
                    source == UriSource.PictureSrcSet ||
                    source == UriSource.AMPImageTag ||
                    source == UriSource.FaviconImage ||
                    source == UriSource.StyleSheetImage)
                {
                    return false;
                }
            }

            if (!_crawlContext.CrawlConfiguration.DoCssAnalysis &&
                source == UriSource.StyleSheet)
            {
                return false;
            }

            if (!_crawlContext.CrawlConfiguration.DoFontAnalysis &&
                source == UriSource.FontLink)
            {
                return false;
            }

            if (!_crawlContext.CrawlConfiguration.DoJavaScriptAnalysis &&
                source == UriSource.Javascript)
            {
                return false;
            }

            if (!_crawlContext.CrawlConfiguration.DoAudioAnalysis)
            {
                if (
                    source == UriSource.AudioTag ||
                    source == UriSource.AMPAudioTag)
                {
                    return false;
                }
            }

            if (!_crawlContext.CrawlConfiguration.DoVideoAnalysis)
            {
                if (
                    source == UriSource.VideoTag ||
                    source == UriSource.AMPVideoTag)
                {
                    return false;
                }
            }

            if (!_crawlContext.CrawlConfiguration.DoPluginsAnalysis &&
                source == UriSource.PluginTag)
            {
                return false;
            }

            if (!_crawlContext.CrawlConfiguration.DoIframeAnalysis)
            {
                if (
                    source == UriSource.IframeOrAjax ||
                    source == UriSource.Iframe)
                {
                    return false;
                }
            }
            
            return true;
        }
        
        private bool ShouldScheduleDownloadedResource(bool filterResources, IHttpWebResponseWrapper response)
        {
            if (!filterResources)
            {
                return true;
            }

            // With filtering on, a resource with no response or no content type is dropped,
            // because its kind cannot be sniffed.
            if (response == null || response.ContentType == null)
            {
                return false;
            }

            ContentType contentType = ContentTypeSniffer.Sniff(response?.ContentType);

            if (!_crawlContext.CrawlConfiguration.DoImageAnalysis && 
                (contentType == ContentType.Image))
            {
                return false;
            }

            if (!_crawlContext.CrawlConfiguration.DoCssAnalysis && 
                (contentType == ContentType.CSS))
            {
                return false;
            }

            if (!_crawlContext.CrawlConfiguration.DoJavaScriptAnalysis && 
                (contentType == ContentType.Javascript))
            {
                return false;
            }

            if (!_crawlContext.CrawlConfiguration.DoFontAnalysis && 
                (contentType == ContentType.Font))
            {
                return false;
            }

            if (!_crawlContext.CrawlConfiguration.DoAudioAnalysis && 
                (contentType == ContentType.Audio))
            {
                return false;
            }

            if (!_crawlContext.CrawlConfiguration.DoVideoAnalysis && 
                (contentType == ContentType.Video))
            {
                return false;
            }

            if (!_crawlContext.CrawlConfiguration.DoPluginsAnalysis && 
                (contentType == ContentType.Plugin))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Besides tag-based sources, this also treats Unknown, Browser and Script sources as
        /// resources.
        /// </summary>
        private bool IsResourceSource(UriSource uriSource)
        {
            return uriSource == UriSource.ImageTag ||
                uriSource == UriSource.AMPImageTag ||
                uriSource == UriSource.AMPAudioTag ||
                uriSource == UriSource.AMPVideoTag ||
                uriSource == UriSource.StyleSheet ||
                uriSource == UriSource.StyleSheetImage ||
                uriSource == UriSource.IconImage ||
                uriSource == UriSource.Javascript ||
                uriSource == UriSource.VideoTag ||
                uriSource == UriSource.AudioTag ||
                uriSource == UriSource.PictureTag ||
                uriSource == UriSource.PluginTag ||
                uriSource == UriSource.FaviconImage ||
                uriSource == UriSource.FontLink ||
                uriSource == UriSource.IframeOrAjax ||
                uriSource == UriSource.Unknown ||
                uriSource == UriSource.Browser ||
                uriSource == UriSource.Iframe ||
                uriSource == UriSource.ImageSrcSet ||
                uriSource == UriSource.PictureSrcSet ||
                uriSource == UriSource.Script;
        }

        /// <summary>
        /// Rejects, in order: redirect loops, already-crawled pages, disallowed parameters
        /// (non-resources only), include/exclude mismatches, crawl-decision refusals and
        /// sample-crawl caps. Pages refused by the crawl decision are still recorded as not
        /// crawled.
        /// </summary>
        protected bool ShouldSchedulePageLink(PageToCrawl page, CrawledPage crawledPage = null, bool isResource = false)
        {
            if (page.RedirectLoop)
            {
                return false;
            }

            if (_scheduler.IsAlreadyCrawled(page))
            {
                return false;
            }
            
            // We don't alter the meta nofollow property for resources - it's not relevant in anyway.
            if (!isResource)
            {
                if (crawledPage != null)
                {
                    // Recomputes the page's meta nofollow flag on each link check, as a side
                    // effect the page keeps.
                    crawledPage.MetaNofollow = crawledPage.IsCrawlPageNoFollowed();
                }

                // Completely skip URLs with parameters
                if (!ShouldCrawlParameterizedUrl(page))
                {
                    return false;
                }
            }

            // Completely skip URLs that match an excluded or don't match an included path
            if (!ShouldCrawlIncludeOrExcluedUrl(page))
            {
                return false;
            }

            // The sample cap is applied last, so only links that would otherwise be crawled use up
            // a depth's allowance.
            if (ShouldCrawlPage(page, crawledPage))
            {
                return TryAddUrlToSampleCrawlLog(page.Source, page.CrawlDepth);
            }
            else
            {
                // Important for website context
                _scheduler.AddCrawled(page, false);
            }

            return false;
        }

        /// <summary>
        /// A Fisher-Yates shuffle on a copy. With three links, it first swaps a random item among
        /// all three into the last slot, then a random one of the first two into the middle slot.
        /// </summary>
        private IEnumerable<ParsedUri> ShuffleParsedLinksIfSampleCrawl(CrawledPage crawledPage)
        {
            if (!_crawlContext.CrawlConfiguration.DoSampleCrawl)
            {
                return crawledPage.ParsedLinks;
            }
            
            var shuffledParsedLinks = crawledPage.ParsedLinks.ToList();

            int n = shuffledParsedLinks.Count; 
            
            while (n > 1) {
                n--;
                int k = _shuffleRandom.Next(n + 1);
                ParsedUri value = shuffledParsedLinks[k];
                shuffledParsedLinks[k] = shuffledParsedLinks[n];
                shuffledParsedLinks[n] = value;
            }
            
            return shuffledParsedLinks;
        }

        /// <summary>
        /// Passed to the requesters as a callback, so a download decision can stop the crawl in the
        /// middle of a request.
        /// </summary>
        protected CrawlDecision ShouldDownloadPageContentWrapper(CrawledPage crawledPage)
        {
            var decision = _crawlDecisionMaker.ShouldDownloadPageContent(crawledPage, _crawlContext);

            SignalCrawlStopIfNeeded(decision);

            return decision;
        }

        /// <summary>
        /// Requests a hard stop or a stop of the crawl when the decision asks for it.
        /// </summary>
        /// <param name="decision"></param>
        protected void SignalCrawlStopIfNeeded(CrawlDecision decision)
        {
            if (decision.ShouldHardStopCrawl)
            {
                _crawlContext.IsCrawlHardStopRequested = decision.ShouldHardStopCrawl;
            }
            else if (decision.ShouldStopCrawl)
            {
                _crawlContext.IsCrawlStopRequested = decision.ShouldStopCrawl;
            }
        }
    }
}
