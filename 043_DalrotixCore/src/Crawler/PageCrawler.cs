/*
 * Runs one website-audit crawl. The constructor wires a page requester (Chrome or HTTP), URI
 * parsing and exclusion lookups, and an optional rate-limit recovery gate around a shared page
 * scheduler. StartCrawl resets the per-run state and lets the derived class seed URLs through
 * ScheduleUrls. It then crawls the Start URI on the calling thread and blocks while a rate-limited
 * worker scheduler drains the queue through ProcessSingleCrawlAsync. Each page is fetched by
 * SendRequest and classified by ProcessPage, which handles redirects, blocked hosts and noindex,
 * and feeds discovered links through the CanUriBeScheduled filter chain back into the scheduler.
 * Results reach subscribers only through PublishResult, and are withheld while the scheduler has
 * stopped accepting pages. The crawl context, the crawl result and the volatile stop flags are
 * shared by all workers and decide both when dispatch ends and the final ReasonStopped.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using PuppeteerSharp;
using Serilog;
using Dalrotix.Common;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using System.Diagnostics;
using System.Globalization;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Http;
using Dalrotix.Core.Networking;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Crawler.RateLimiting;
using Dalrotix.Core.Crawler.RateLimiting.Integration;
using Dalrotix.Core.Crawler.Scheduling;
using Dalrotix.Core.Logging;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Robots;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Models;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.QueryExtensions;
using Dalrotix.HtmlParser.Uris;
using Dalrotix.HtmlParser.Uris.Cache;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Monitoring;

namespace Dalrotix.Core.Crawler
{
    /// <summary>
    /// Derived crawlers only supply ScheduleUrls; the fetch, process and schedule loop and all
    /// filtering live here and run on scheduler worker threads, so members touched per page must
    /// tolerate concurrent calls.
    /// </summary>
    public abstract class PageCrawler : IPageCrawler
    {
        /// <summary>
        /// These templates are both logged and passed to _repeatedEvents.ShouldLog, so each one
        /// also serves as the throttling key for its kind of repeated event.
        /// </summary>
        internal const string ChromeRetryTemplate = "Chrome Process Failed retrying {Url}";
        internal const string RebuildRetryPageFailedTemplate =
            "Failed to rebuild a retry page. Stage={Stage}";

        internal const string CrawlFailedTemplate = "{Url} Crawl Failed";
        internal const string SendRequestFailedTemplate = "Error Crawling {Url}";

        internal const string ProcessPageFailedTemplate =
            "Unexpected error processing crawled page {Url} with source {Source}";

        internal const string ConnectivityLostTemplate =
            "Network connectivity lost after {DroppedConnections} dropped connections, stopping crawl for {Url}";

        internal const string ProcessRedirectFailedTemplate = "Error Processing Redirect {Url}";
        internal const string CancellationStopTemplate = "Audit stopped due to cancellation token in {Crawler}";
        /// <summary>
        /// Set to RepeatedEventLog.None when the context has no configuration; otherwise it is
        /// built from the configuration and used to throttle warnings that would otherwise repeat
        /// once per page.
        /// </summary>
        private readonly RepeatedEventLog _repeatedEvents;
        private readonly bool _enableExcludeUriCache;


        /// <summary>
        /// Hosts to skip for external HTML and external resources; both are built in
        /// LoadUriExclusionLookups and consulted only by IsExcludedHost.
        /// </summary>
        private HostLookup _excludedHtmlHosts;
        private HostLookup _excludedResourceHosts;
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly ExternalHostDecisionMaker _externalHostDecisionMaker;
        private readonly ThirdPartyTrackingDecisionMaker _thirdPartyTrackingDecisionMaker;
        private readonly AcceptedLanguageLookup _acceptedLanguageLookup;
        private readonly string _crawlerName;
        private readonly CrawlerProcessOptions _crawlerProcessOptions;
        private readonly Settings _settings;
        /// <summary>
        /// Sample-crawl bookkeeping: key is crawl depth, value is how many capped-source pages were
        /// admitted at that depth.
        /// </summary>
        private readonly ConcurrentDictionary<int, int> _sampleCrawlLog;


        private readonly UriCache _uriCache;

        private readonly SchedulerCrawlStage _schedulerCrawlStage;
        /// <summary>
        /// The queue every worker pulls from and pushes discovered pages into; the constructor also
        /// stores it on the crawl context.
        /// </summary>
        protected readonly IWebsiteAuditPageScheduler PageScheduler;
        private readonly SchedulerRobotsDotText _schedulerRobotsDotText;
        private readonly HtmlLinkParser _htmlLinkParser;
        /// <summary>
        /// Reason text attached to PageCrawlDisallowed events raised for robots.txt matches.
        /// </summary>
        protected static string DisallowedMessage = "Disallowed by robots.txt file";

        /// <summary>
        /// Path directive lookups built from the configured include, exclude and external-exclude
        /// lists, all with includePathAndQuery false.
        /// </summary>
        private UriPathDirectiveLookup _includedUriPathLookup;
        private UriPathDirectiveLookup _excludedUriPathLookup;
        private UriPathDirectiveLookup _excludedExternalUriPathLookup;
        /// <summary>
        /// Decides whether a URI with query parameters may be crawled; CanUriBeScheduled applies it
        /// only to internal URIs.
        /// </summary>
        private UrlParameterDecisionMaker _parameterLookup;
        /// <summary>
        /// Counts non-root pages seen while sampling front-end audits; read and incremented only
        /// under _webVitalsLock because SendRequest runs on many workers.
        /// </summary>
        private int _webVitalUrls;
        /// <summary>
        /// Whether StartSchedulingUris first calls the derived ScheduleUrls; set on each
        /// StartCrawl.
        /// </summary>
        private volatile bool _scheduleUrls;
        /// <summary>
        /// Used only by ShuffleParsedLinksIfSampleCrawl to randomise link order.
        /// </summary>
        private Random _shuffleRandom = new Random();
        private readonly Lock _webVitalsLock = new Lock();

        /// <summary>
        /// Raised through the rate-limit observer's AttemptStateChanged callback, wired in the
        /// constructor.
        /// </summary>
        public event Action<RateLimitAttemptStateChanged> RateLimitAttemptStateChanged;
        protected int StartCrawlDepth => _startCrawlDepth;
        protected WebsiteAuditCrawl WebsiteAuditCrawl => _websiteAuditCrawl;
        protected UriCache UriCache => _uriCache;
        /// <summary>
        /// Recomputed on every read from the configured audit URI and the subdomain decision maker;
        /// the Bot requester receives it when created.
        /// </summary>
        protected CrawlCredentialScope CredentialScope =>
            CrawlCredentialScope.ForAudit(_crawlContext.CrawlConfiguration.Uri, _crawlerProcessOptions.SubdomainDecisionMaker);

        /// <summary>
        /// Snapshot of the context's token source taken in StartCrawl; SendRequest and
        /// StopSchedulingNewUris read this copy.
        /// </summary>
        protected CancellationTokenSource CancellationTokenSource { get; set; }
        private IPageRequester _pageRequester;
        protected ILogger Logger { get; private set; }
        protected Settings Settings => _settings;
        private IUriParser UriParser;
        private ICrawlDecisionMaker _crawlDecisionMaker;

        /// <summary>
        /// Set only by Stop and cleared by StartCrawl; it does not cancel the token, it only makes
        /// CrawlPage, ProcessPage and StopSchedulingNewUris stop taking new work.
        /// </summary>
        private volatile bool _isStopped;
        private Uri _rootDomainUri;
        /// <summary>
        /// Sticky once CanPageBeScheduled sees the context report maximum depth; afterwards every
        /// candidate page is refused.
        /// </summary>
        private volatile bool _maximumDepthReached;
        public Action<string> Log;
        public Action ScheduleUrlsComplete;
        public Action MaxCrawlDepthReached;
        public Action CrawlStarted;
        public Action CrawlFinished;
        public Action<PageToCrawl> PageAlreadyCrawled;
        public Action<PageToCrawl> PageCrawlProcessing;
        /// <summary>
        /// Decremented after every page handled by ProcessSingleCrawlAsync.
        /// </summary>
        private volatile int _runningThreads;
        public Action<PageToCrawl> PageCrawlProcessed;
        public Action<CrawledPage> PageCrawledSuccessfully;
        /// <summary>
        /// A 0 or 1 flag flipped with Interlocked.Exchange, so only the first withheld result of a
        /// crawler logs at Information and later ones log at Debug.
        /// </summary>
        private int _withheldResultReported;
        public Action<PageToCrawl, string, string> PageCrawlDisallowed;

        /// <summary>
        /// Becomes true when a hard stop is seen or Chrome cannot relaunch; StopSchedulingNewUris
        /// then ends dispatch.
        /// </summary>
        private volatile bool _crawlStopReported;
        /// <summary>
        /// Ensures a cancellation writes ReasonStopped only once; NextActionAfterRequest also sets
        /// it so a Chrome failure reason is not overwritten.
        /// </summary>
        private volatile bool _crawlCancellationReported;
        /// <summary>
        /// Replaced at each StartCrawl; a non-null value at the start of a run tells StartCrawl
        /// that an earlier run already closed the requester.
        /// </summary>
        private CrawlResult _crawlResult;


        public CrawlerType CrawlerType { get; private set; }
        /// <summary>
        /// True only when all eight resource-analysis switches are on, letting CanScheduleResource
        /// skip its per-source switch.
        /// </summary>
        private bool _scheduleAllResources;


        /// <summary>
        /// Minimum depth of this scheduler stage. When it is 0, discovered pages take their
        /// parent's depth plus one; otherwise every discovered page is pinned to this depth.
        /// </summary>
        private readonly int _startCrawlDepth;
        /// <summary>
        /// Polled by StopSchedulingNewUris; reset by StartCrawl.
        /// </summary>
        protected volatile bool _crawlComplete;
        protected CrawlContext _crawlContext;
        /// <summary>
        /// Sticky flag set from the context's MaximumUrlsReached in CanPageBeScheduled; once set,
        /// no page can be scheduled and dispatch stops.
        /// </summary>
        private volatile bool _maximumPagesToCrawlLimitReached;

        protected bool MaximumPagesToCrawlLimitReached => _maximumPagesToCrawlLimitReached;

        /// <summary>
        /// True after a hard stop request or a cancelled token; reads the context's current token
        /// source, not the snapshot.
        /// </summary>
        public bool IsStoppedOrCancelled =>
            _crawlContext.IsCrawlHardStopRequested || _crawlContext.CancellationTokenSource.IsCancellationRequested;

        /// <summary>
        /// Null when no recovery gate is configured; every rate-limit step in this class is then
        /// skipped.
        /// </summary>
        private readonly RateLimitRecoveryHost _rateLimitRecovery;
        /// <summary>
        /// Created in the constructor exactly when _rateLimitRecovery is present, so a non-null
        /// observer implies a non-null gate.
        /// </summary>
        private readonly RateLimitAttemptObserver _rateLimitObserver;

        // A Start-URI attempt the fast path dispatched but the recovery gate refused.
        // The retained-work dispatcher offers it first, instead of re-reading the
        // Start URI from the scheduler queue.
        private PageToCrawl _refusedStartPage;

        /// <summary>
        /// Builds a fresh page-to-crawl for a rate-limit retry descriptor. Returns null when
        /// the descriptor's URI can't be parsed or the page can't be rebuilt.
        /// </summary>
        private PageToCrawl BuildRetryPage(RateLimitRetryDescriptor descriptor)
        {
            // The page comes from the shared pool, so every failure path below returns it; only a
            // successful rebuild passes ownership to the caller.
            var page = ObjectPoolRegistry.PageToCrawlPool.Get();
            try
            {
                // The descriptor URI is parsed relative to the crawl root; if parsing fails the
                // mapper still runs with a null entry, and a null page.Uri afterwards marks the
                // descriptor as unusable.
                var parsed = _uriCache.TryParse(UriType.Link, _crawlContext.RootUri, descriptor.Uri);
                var entry = parsed.Result ? parsed.UriEntry : null;
                RateLimitRetryPageMapper.ApplyTo(descriptor, page, entry);

                if (page.Uri is null)
                {
                    Logger.Warning(
                        "Retry descriptor has an unparseable URI; dropping it. Stage={Stage} Attempts={Attempts}",
                        descriptor.Key.Stage, descriptor.AttemptCount);
                    ObjectPoolRegistry.PageToCrawlPool.Return(page);
                    return null;
                }

                return page;
            }
            catch (Exception ex)
            {
                // Passing the exception lets the throttle treat repeats of the same failure as one
                // event, so a bad batch of descriptors cannot flood the log.
                if (_repeatedEvents.ShouldLog(Logger, RebuildRetryPageFailedTemplate, ex))
                {
                    Logger.Warning(ex, RebuildRetryPageFailedTemplate, descriptor.Key.Stage);
                }
                ObjectPoolRegistry.PageToCrawlPool.Return(page);
                return null;
            }
        }

        /// <summary>
        /// Maps a gate lifecycle request into the crawl result, so the audit can
        /// finish or pause for rate limiting. Called once after the crawl loop has drained
        /// (or been stopped); no-op when no gate is attached or no request was made.
        /// </summary>
        private void ApplyRateLimitLifecycleRequest()
        {
            // Set by the recovery machinery on the shared context; a request with no gate attached
            // is ignored.
            var request = _crawlContext.RateLimitLifecycleRequest;
            if (request is null || _rateLimitRecovery is null)
            {
                return;
            }

            // The request itself travels on the result, so the caller can see the reason code and
            // snapshot as well as the flags below.
            _crawlResult.RateLimitRequest = request;

            // Pause marks the result paused with the gate's message. Any other action only fills
            // ReasonStopped when nothing earlier, such as a fatal error or cancellation, already
            // set it.
            if (request.Action == RateLimitLifecycleAction.Pause)
            {
                _crawlResult.Pause = true;
                _crawlResult.ReasonForPause = request.Message;
            }
            else if (_crawlResult.ReasonStopped.IsNullOrEmpty())
            {
                _crawlResult.ReasonStopped = request.Message;
            }

            // Tells the gate which action the crawl actually applied; its acceptance is only
            // logged here.
            var accepted = _rateLimitRecovery.NotifyLifecycleAction(request.Action);

            // On Finish, count the outstanding retries the audit is abandoning and surface
            // them; Pause keeps them for the resume path.
            int abandonedRetries = 0;
            // Only Finish publishes not-retried attempts and abandons unresolved retries; a Pause
            // leaves them for the resume path, so abandonedRetries stays 0.
            if (request.Action == RateLimitLifecycleAction.Finish)
            {
                _rateLimitObserver?.PublishNotRetried();
                abandonedRetries = _rateLimitRecovery.AbandonUnresolved();
            }

            // Snapshot fields are null-conditional, because a request may carry no snapshot.
            Logger.Warning(
                "Rate-limit recovery requested {LifecycleAction} ({ReasonCode}) for {Crawler}; crawl loop drained. " +
                "Accepted={Accepted} AbandonedRetries={AbandonedRetries} Generation={Generation} Round={Round} RawRateLimitCount={RawRateLimitCount} RetryDebt={RetryDebt}",
                request.Action, request.ReasonCode, _crawlerName, accepted, abandonedRetries,
                request.Snapshot?.Generation, request.Snapshot?.ConsecutiveRounds,
                request.Snapshot?.RawRateLimitCount,
                request.Snapshot?.RetryDebtCount);
        }

        /// <summary>
        /// Construction order matters: logging and context come first, then the scheduler and gate,
        /// then the root host before the external-host decision maker, then the requester, and
        /// finally the URI parser and exclusion lookups, which all read the finished configuration.
        /// </summary>
        protected PageCrawler(string crawlerName, CrawlerProcessOptions crawlerProcessOptions,
            CrawlContext crawlContext, WebsiteAuditCrawl websiteAuditCrawl,
            SchedulerCrawlStage schedulerCrawlStage)
        {
            _schedulerCrawlStage = schedulerCrawlStage;
            _crawlerName = crawlerName;
            // Every log line from this crawler carries the concrete crawler type and its name.
            Logger = crawlerProcessOptions.Logger.ForContext(GetType()).ForContext("Crawler", _crawlerName);
            _crawlerProcessOptions = crawlerProcessOptions;
            _settings = crawlerProcessOptions.Settings;
            _htmlLinkParser = crawlerProcessOptions.HtmlLinkParser;
            _uriCache = crawlerProcessOptions.UriCache;
            // Without a supplied context, a fresh one is built from the process options' auditor
            // configuration, which the rest of the constructor then reads.
            if (crawlContext != null)
            {
                _crawlContext = crawlContext;
            }
            else
            {
                _crawlContext = new CrawlContext();
                _crawlContext.CrawlConfiguration = crawlerProcessOptions.WebsiteAuditorConfiguration;
            }

            _websiteAuditCrawl = websiteAuditCrawl;

            _repeatedEvents = _crawlContext.CrawlConfiguration == null
                ? RepeatedEventLog.None
                : RepeatedEventLog.For(_crawlContext.CrawlConfiguration);
            _schedulerRobotsDotText = crawlerProcessOptions.SchedulerRobotsDotText;
            // The stage's minimum depth drives CreatePageToCrawl and ProcessRedirect depth
            // assignment as well as the depth used when the scheduler pulls pages.
            _startCrawlDepth = SchedulerCrawlStageHelper.SchedulerCrawlStageMinDepth(_schedulerCrawlStage);
            PageScheduler = crawlerProcessOptions.WebsiteAuditPageScheduler;
            // Resets the shared scheduler for this stage before any page is requested from it.
            PageScheduler.ResetSchedulerCrawlStage(_schedulerCrawlStage);
            _rateLimitRecovery = crawlerProcessOptions.RateLimitRecovery;
            // One observer per crawler, shared by the fast path (CrawlAndProcessStartUri) and
            // the retained-work dispatcher.
            if (_rateLimitRecovery is not null)
            {
                // The gate is attached to the same scheduler the workers use, so retries it
                // retains go back through that queue.
                _rateLimitRecovery.Attach(PageScheduler);
                // AttemptStateChanged reads the public event at invocation time, so subscribers
                // added after construction still receive changes; RetryPageFactory lets the
                // observer turn retry descriptors into pooled pages.
                _rateLimitObserver = new RateLimitAttemptObserver(_rateLimitRecovery, _schedulerCrawlStage.ToString(), Logger)
                {
                    AttemptStateChanged = change => RateLimitAttemptStateChanged?.Invoke(change),
                    RetryPageFactory = BuildRetryPage,
                };
            }

            _sampleCrawlLog = new ConcurrentDictionary<int, int>();
            // Must run before the ExternalHostDecisionMaker below, which takes _rootDomainUri;
            // that field stays null when no TLD is configured.
            InitRootHost();
            _externalHostDecisionMaker = new ExternalHostDecisionMaker(_rootDomainUri);
            _externalHostDecisionMaker.Load(_settings);
            // Used only when international analysis is on, to pick a per-URI Accept-Language in
            // GetAcceptLanguage.
            _acceptedLanguageLookup =
                AcceptedLanguageLookup.Load(_crawlContext.CrawlConfiguration.AcceptLanguage,
                    _crawlContext.CrawlConfiguration.AcceptLanguages);
            _thirdPartyTrackingDecisionMaker = new ThirdPartyTrackingDecisionMaker(Logger,
                crawlerProcessOptions.WebsiteAuditorConfiguration, _repeatedEvents);

            // Stored cookies for the audit URI are cleared when cookies are disabled or Chrome
            // session isolation is on, so a new crawler does not reuse an earlier session.
            if (_crawlContext.CrawlConfiguration.Uri != null)
            {
                if (!_crawlContext.CrawlConfiguration.EnableCookies || _crawlContext.CrawlConfiguration.ChromeSettings.EnableSessionIsolation)
                {
                    CookieJar.DeleteCookies(_crawlContext.CrawlConfiguration.Uri);
                }
            }

            // CrawlerType is assigned only for Browser; otherwise the property keeps its default,
            // and requester selection reads the configuration, not this property.
            if (crawlerProcessOptions.WebsiteAuditorConfiguration.CrawlerType == CrawlerType.Browser)
            {
                CrawlerType = CrawlerType.Browser;
                Logger.Information("Initializing Browser crawler type with Chrome");
            }
            else
            {
                Logger.Information("Initializing Bot crawler type with HttpClient");
            }

            // Needs _crawlContext and the decision makers already set, since the requesters take
            // the token source, the credential scope and the host filters.
            InitializePageRequester();

            _crawlContext.PageScheduler = PageScheduler;
            // Limits downloadable content to HTML unless resource analysis is on.
            _crawlContext.CrawlConfiguration.DownloadableContentTypes =
                crawlerProcessOptions.WebsiteAuditorConfiguration.ResourceAnalysis ? "html,css,javascript" : "html";
            InitUriParser();
            LoadUriExclusionLookups();
            Logger.Information("PageCrawler initialization completed for {CrawlerName}", crawlerName);
        }

        private void InitUriParser()
        {
            var config = _crawlContext.CrawlConfiguration;

            // When this is true, CanScheduleResource accepts every source without checking the
            // individual switches.
            _scheduleAllResources = _crawlContext.CrawlConfiguration.DoImageAnalysis &&
                                    _crawlContext.CrawlConfiguration.DoCssAnalysis &&
                                    _crawlContext.CrawlConfiguration.DoJavaScriptAnalysis &&
                                    _crawlContext.CrawlConfiguration.DoIframeAnalysis &&
                                    _crawlContext.CrawlConfiguration.DoAudioAnalysis &&
                                    _crawlContext.CrawlConfiguration.DoVideoAnalysis &&
                                    _crawlContext.CrawlConfiguration.DoFontAnalysis &&
                                    _crawlContext.CrawlConfiguration.DoPluginsAnalysis;


            // The parser shares the crawler's URI cache, link parser and event throttle, so parsed
            // entries and cached hashes match those the scheduler sees.
            UriParser = new Dalrotix.Core.Uris.UriParser(ParserConfiguration(config),
                _htmlLinkParser, _uriCache, Logger, _repeatedEvents);
        }

        /// <summary>
        /// The crawler's link-parser configuration, derived from an audit configuration
        /// (what to include in the parse and the viewport chosen at audit start). Internal
        /// so the pure mapping is testable without instantiating a crawler.
        /// </summary>
        internal static UriParserConfiguration ParserConfiguration(IWebsiteAuditorConfiguration config) =>
            new UriParserConfiguration
            {
                IncludeAlternate = !config.DontCrawlAlternateUrls,
                IncludeResources = config.ResourceAnalysis || config.DoFrontEndAudit || config.DoCodeCoverageAudit,
                IncludeAmp = config.CrawlAmpUrls,
                IncludeCanonicals = !config.DontCrawlCanonicalUrls,
                IncludeHreflang = config.InternationalAnalysis,
                IncludeLazyLoadImages = config.ShouldCrawlLazyLoadImages,
                FollowExternalNofollowLinks = config.FollowExternalNofollowLinks,
                FollowInternalNofollowLinks = config.FollowInternalNofollowLinks,
            }.UseAuditViewport(config.IsMobile);

        /// <summary>
        /// Called from the constructor and again by StartCrawl on a rerun, because StartCrawl
        /// closes the requester at the end of each run.
        /// </summary>
        private void InitializePageRequester()
        {
            if (_crawlerProcessOptions.WebsiteAuditorConfiguration.CrawlerType == CrawlerType.Browser)
            {
                InitializeChromePageRequester();
            }
            else
            {
                // The HTTP requester captures the context's token source as it stands at creation
                // time.
                _pageRequester = new HttpClientPageRequester(Logger, _crawlContext.CrawlConfiguration, null,
                            _crawlContext.CancellationTokenSource, CredentialScope);
            }
        }

        private void InitializeChromePageRequester()
        {
            // The Chrome requester also receives the external-host and tracking decision makers,
            // for filtering the browser's own requests.
            _pageRequester = new ChromePageRequester(_uriCache, _crawlContext.CrawlConfiguration,
                _crawlContext.CancellationTokenSource, _externalHostDecisionMaker,
                _thirdPartyTrackingDecisionMaker, Logger);
        }

        /// <summary>
        /// Only raises the flag; requests already running finish normally and cancellation is left
        /// to the token.
        /// </summary>
        public void Stop()
        {
            Logger.Information("Stop requested for crawler {CrawlerName}", _crawlerName);
            _isStopped = true;
        }

        public CrawlResult StartCrawl(Uri uri, bool scheduleUrls)
        {
            // Runs with the context's existing token source.
            return StartCrawl(uri, scheduleUrls, null);
        }

        public CrawlResult StartCrawl(Uri uri, bool scheduleUrls, CancellationTokenSource cancellationTokenSource)
        {
            // A null URI is rejected before any state is touched, so an earlier run's result stays
            // intact.
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            Logger.Information("Starting crawl for {Url} with ScheduleUrls={ScheduleUrls}", uri.AbsoluteUri, scheduleUrls);
            _scheduleUrls = scheduleUrls;

            // A token source that is already cancelled is replaced by a fresh one that is not
            // linked to it, so a rerun is not stopped at once; the caller's source then no longer
            // controls this crawl.
            if (cancellationTokenSource != null)
            {
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource = new CancellationTokenSource();
                }
                _crawlContext.CancellationTokenSource = cancellationTokenSource;
            }

            CancellationTokenSource = _crawlContext.CancellationTokenSource;

            // A new decision maker per run, cleared once the run ends, so per-run counters inside
            // it do not carry over.
            _crawlDecisionMaker = new CrawlDecisionMaker(Logger, _crawlContext.CrawlConfiguration);
            // The root URI is also the base for parsing retry descriptors in BuildRetryPage.
            _crawlContext.RootUri = uri;

            if (!_crawlContext.CrawlConfiguration.EnableCookies)
            {
                CookieJar.DeleteCookies(uri);
            }

            // Copies a custom Cookie header into the cookie jar so cookie-aware requests send it.
            // For example, "a=1; flag" gives pairs "a=1" and "flag"; only "a=1" splits into two
            // parts, so only cookie a with value 1 is added.
            if (_crawlContext.CrawlConfiguration.EnableCookies && _crawlContext.CrawlConfiguration.CustomHeaders.HasItems())
            {
                var cookieHeader = _crawlContext.CrawlConfiguration.CustomHeaders
                    .FirstOrDefault(h => string.Equals(h.Name, "Cookie", StringComparison.OrdinalIgnoreCase))?.Value;

                var cookiePairs = cookieHeader?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                if (cookiePairs?.Any() == true)
                {
                    for (int i = 0; i < cookiePairs.Length; i++)
                    {
                        var pair = cookiePairs[i].Trim();
                        var parts = pair.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                        if (parts.Length > 1)
                        {
                            try
                            {
                                // Each cookie is scoped to the start URI's host.
                                var cookie = new Cookie
                                {
                                    Domain = uri.Host,
                                    Name = parts[0]?.Trim(),
                                    Value = parts[1]?.Trim()
                                };

                                CookieJar.AddCoookie(uri, cookie);
                            }
                            catch (CookieException crawlException)
                            {
                                Logger.Warning("Failed to add custom cookie for {Url}: {ExceptionType}", uri.AbsoluteUri, crawlException.GetType().Name);
                            }
                            catch (Exception ex)
                            {
                                Logger.Warning(ex, "Failed to add custom cookie for {Url}", uri.AbsoluteUri);
                            }
                        }
                    }
                }
            }

            // A requester closed at the end of an earlier run is replaced, so this run can fetch again.
            if (_crawlResult != null)
            {
                InitializePageRequester();
            }

            // Everything below is reset on each run, so a reused crawler does not inherit stop
            // flags, depth limits or reasons from the previous run.
            _crawlResult = new CrawlResult();
            _crawlResult.RootUri = _crawlContext.RootUri;
            _crawlResult.ReasonStopped = null;
            _crawlResult.CrawlContext = _crawlContext;
            // Local time, stamped before any scheduling starts.
            _crawlContext.CrawlStartDate = DateTime.Now;
            _crawlContext.IsCrawlStopRequested = false;
            _crawlContext.IsCrawlHardStopRequested = false;
            _crawlContext.MaximumDepthReached = false;
            _crawlCancellationReported = false;
            _crawlStopReported = false;
            _crawlComplete = false;
            _isStopped = false;
            _maximumDepthReached = false;
            _maximumPagesToCrawlLimitReached = false;

            Logger.Information("Initialized crawl result and context, starting crawl at {StartDate}", _crawlContext.CrawlStartDate);

            // Times the whole run, including the blocking worker loop.
            var sw = Stopwatch.StartNew();
            try
            {
                // Blocks until seeding, the Start URI and the scheduled crawl have all finished or
                // the token is cancelled.
                StartSchedulingUris();
            }
            catch (OperationCanceledException)
            {
                Logger.Information("Crawl was cancelled for {Url}", uri.AbsoluteUri);
            }
            catch (ObjectDisposedException)
            {
                // Expected during cancellation
            }
            catch (InvalidOperationException invalidOperation)
            {
                Logger.Error(invalidOperation, "Invalid operation during crawl for {Url}", uri.AbsoluteUri);
            }
            catch (Exception fatalException)
            {
                // Any other exception marks the run as failed. The first recorded exception is
                // kept, so a failure stored earlier in the run is not replaced.
                _crawlResult.ReasonStopped = "An error occurred during the crawl";
                if (_crawlResult.ErrorException == null)
                {
                    _crawlResult.ErrorException = fatalException;
                }
                Logger.Error(fatalException, "Fatal error during crawl for {Url} WebsiteAuditLogId {WebsiteAuditLogId}", uri.AbsoluteUri, _crawlContext.CrawlConfiguration.WebsiteAuditLogId);
            }
            finally
            {
                // Releases link-parser state held across pages of this run.
                _htmlLinkParser.Clear();

                // Precedence for the stop reason: anything already set (fatal error, cancellation,
                // Chrome failure) wins, then the context's own reason such as lost connectivity,
                // then the depth limit.
                if (_crawlResult.ReasonStopped.IsNullOrEmpty())
                {
                    if (_crawlContext.ReasonCrawlerStopped.IsNotNullOrEmpty())
                    {
                        _crawlResult.ReasonStopped = _crawlContext.ReasonCrawlerStopped;
                    }
                    else if (_crawlContext.MaximumDepthReached)
                    {
                        Logger.ForContext("MaxCrawlDepth", _crawlContext.CrawlConfiguration.MaxCrawlDepth)
                            .Warning("Max crawl depth of {MaxPagesToCrawl} reached", _crawlContext.CrawlConfiguration.MaxCrawlDepth);

                        _crawlResult.ReasonStopped = $"Maximum Crawl depth limit of {_crawlContext.CrawlConfiguration.MaxCrawlDepth} was reached";
                    }
                }
                
                // A dropped connection pauses the result instead of finishing it, so the audit can
                // resume later.
                if (_crawlContext.HasDroppedConnection)
                {
                    _crawlResult.HasDroppedConnection = true;
                    _crawlResult.Pause = true;
                }

                // Runs last, so a rate-limit Pause or Finish still applies even when the loop
                // ended by cancellation or error.
                ApplyRateLimitLifecycleRequest();
            }
            
            // Runs after the try block, since every exception is caught above; closing the
            // requester is why a later StartCrawl rebuilds it.
            _crawlDecisionMaker?.Clear();
            _pageRequester?.Close();
            sw?.Stop();
            // Elapsed covers the whole run.
            _crawlResult.Elapsed = sw.Elapsed;
            Logger.Information("Crawl completed for {Url} in {ElapsedMs}ms with reason {ReasonStopped}", uri.AbsoluteUri, _crawlResult.Elapsed.TotalMilliseconds, _crawlResult.ReasonStopped ?? "Normal completion");
            return _crawlResult;
        }

        private void StartSchedulingUris()
        {
            // Order: derived seeding, then the Start URI fast path, then the CrawlStarted event,
            // then the blocking scheduled crawl.
            Logger.Information("Starting URI scheduling phase with ScheduleUrls={ScheduleUrls}", _scheduleUrls);
            
            if (_scheduleUrls)
            {
                // A false return from ScheduleUrls is only logged; the crawl still goes on with
                // whatever was queued.
                if (ScheduleUrls())
                {
                    ScheduleUrlsComplete?.Invoke();
                }
                else
                {
                    Logger.Warning("URL scheduling was not completed for {RootUrl}", _crawlContext.RootUri.AbsoluteUri);
                }
            }

            // Runs synchronously before any worker exists, so the Start URI's links are queued
            // before the rate-limited scheduler starts dispatching.
            CrawlAndProcessStartUri();

            Logger.Information("Crawl started event fired");
            CrawlStarted?.Invoke();
            // Blocks this thread until the worker loop completes or the token is cancelled.
            ScheduleUrisWithThreadLimitedCrawl();
            Logger.Information("URI scheduling phase completed");
        }

        /// <summary>
        /// Seeds the scheduler for this crawler type; returns whether seeding completed, which
        /// decides if ScheduleUrlsComplete fires.
        /// </summary>
        protected abstract bool ScheduleUrls();

        /// <summary>
        /// Crawls and processes the Start URI before the scheduled crawl begins. The first
        /// attempt for the page goes through this method, not the retained-work dispatcher,
        /// so it checks in with the recovery gate and releases its lease itself.
        /// </summary>
        private void CrawlAndProcessStartUri()
        {
            // Don't start a new first attempt unless the recovery gate advises it.
            if (_rateLimitObserver is not null)
            {
                // The Start URI fast path only opens a new attempt when the gate advises
                // AdmitOrdinary. Otherwise the dispatcher picks up the work later.
                var advice = _rateLimitObserver.NextDispatch();
                // Any other advice leaves the Start URI in the scheduler queue for the dispatcher;
                // the stop checks still run so a pending cancellation is recorded.
                if (advice.Action != RateLimitDispatchAction.AdmitOrdinary)
                {
                    Logger.Information(
                        "Start URI fast path skipped; recovery gate advises {DispatchAction} (state {RecoveryState})",
                        advice.Action, _rateLimitRecovery.Coordinator.State);
                    PostProcessPageChecks();
                    return;
                }
            }

            // Depth 0 is the Start URI's depth; a null result means nothing was queued for it.
            var startPage = PageScheduler.GetPageToCrawl(0); 
            if (startPage != null)
            {
                Logger.Information("Processing start URI {Url} at depth {Depth}", startPage.Uri.AbsoluteUri, startPage.CrawlDepth);

                // Stays null without a gate; the finally block only releases a lease that was
                // actually issued.
                AdmissionLease lease = null;
                try
                {
                    // Check this first attempt in before any Chrome/HTTP work. A refused check-in
                    // hands the Start URI to the retained-work dispatcher (via _refusedStartPage)
                    // rather than opening a request outside the recovery queue.
                    if (_rateLimitObserver is not null
                        && !_rateLimitObserver.TryAdmit(startPage, RateLimitAttemptKind.Ordinary, out lease))
                    {
                        Logger.Warning(
                            "Start URI refused by the recovery gate (state {RecoveryState}); handed to the dispatcher, which offers it first",
                            _rateLimitRecovery.Coordinator.State);
                        // Handed over through a field that the worker scheduler's getPageToCrawl
                        // clears atomically with Interlocked.Exchange. This early return skips the
                        // post-processing checks, which the worker loop runs on its first poll.
                        _refusedStartPage = startPage;
                        return;
                    }

                    // Unlike the worker path, the Start URI gets no Chrome retry: a failed crawl
                    // is only logged.
                    FirePageCrawlProcessing(startPage);
                    var (wasCrawled, crawledPage) = CrawlPage(startPage, lease); if (wasCrawled)
                    {
                        ProcessPage(crawledPage, lease);
                    }
                    else
                    {
                        Logger.Warning("Failed to crawl start URI {Url}", startPage.Uri.AbsoluteUri);
                    }
                }
                catch (Exception ex)
                {
                    // Logged and swallowed, so a failure on the Start URI does not stop the
                    // scheduled crawl.
                    Logger.Error(ex, "Fatal error processing start URI {Url}", startPage.Uri.AbsoluteUri);
                }
                finally
                {
                    // Paired with the TryAdmit above whenever a lease was issued; no-op otherwise.
                    if (lease is not null)
                    {
                        // The second argument tells the gate whether the attempt ended because the
                        // crawl was stopped or cancelled, rather than by its own outcome.
                        _rateLimitObserver.Release(lease, _isStopped || CancellationTokenSource?.IsCancellationRequested == true);
                    }
                }
            }
            else
            {
                Logger.Warning("No start page available from scheduler for {RootUrl}", _crawlContext.RootUri.AbsoluteUri);
            }
            
            // Converts any cancellation or hard stop raised while crawling the Start URI into the
            // reported stop flags before workers start.
            PostProcessPageChecks();
        }

        private async Task ScheduleUrisWithRateLimitedCrawl()
        {
            // urlsPerSecond is 0 when per-second limiting is switched off; maxThreads caps
            // concurrent page handlers.
            int urlsPerSecond = _crawlContext.CrawlConfiguration.LimitUrlsPerSecond
                ? _crawlContext.CrawlConfiguration.MaxUrlsPerSecondCount
                : 0;

            int maxThreads = _crawlContext.CrawlConfiguration.MaxConcurrentThreadCount;

            // The scheduler polls shouldStop before each dispatch, so StopSchedulingNewUris is
            // what ends the loop on limits, stops, cancellation or a gate Finish/Pause request.
            var scheduler = new RateLimitedCrawlScheduler(
                urlsPerSecond,
                maxThreads,
                Logger,
                shouldStop: StopSchedulingNewUris,
                // Keep the worker loop alive while a gate-refused Start URI is waiting or the
                // scheduler still has queued pages.
                hasPagesToCrawl: () => _refusedStartPage is not null || PageScheduler.HasQueuedPages(),
                // A Start URI refused by the recovery gate is offered first, then the
                // scheduler's next page.
                getPageToCrawl: () =>
                    Interlocked.Exchange(ref _refusedStartPage, null) ?? PageScheduler?.GetPageToCrawl(StartCrawlDepth),
                processPage: ProcessSingleCrawlAsync,                
                admission: _rateLimitObserver,
                returnPage: page => ObjectPoolRegistry.PageToCrawlPool.Return(page),
                repeatedEvents: _repeatedEvents
            );

            try
            {
                // Completes once shouldStop reports true or no pages remain and running handlers
                // have finished.
                await scheduler.WaitForCompletionAsync()
                    .ConfigureAwait(false);

                // Metrics are only logged on normal completion; an exception skips straight to
                // disposal.
                var metrics = scheduler.GetMetrics();
                Logger.Information("Crawl completed with metrics: {Metrics}", metrics.GetSummary());

            }
            finally
            {
                // Disposed on every path, including cancellation, so worker resources are released
                // before StartCrawl returns.
                scheduler?.Dispose();
            }
        }

        /// <summary>
        /// Contains no awaits, so it runs synchronously on the worker that invoked it; the Task
        /// signature only fits the scheduler's delegate.
        /// </summary>
        private async Task ProcessSingleCrawlAsync(PageToCrawl pageToCrawl, AdmissionLease lease)
        {
            // A non-Ordinary lease means the retained-work dispatcher is driving this attempt;
            // it reports its own processing/processed events, so avoid doubling them here.
            bool fireSingleCrawlerEvents = lease is null || lease.Kind == RateLimitAttemptKind.Ordinary;
            // Ordinary or gate-free attempts fire their own processing and processed events.
            if (fireSingleCrawlerEvents)
            {
                FirePageCrawlProcessing(pageToCrawl);
            }

            CrawledPage crawledPage = null;

            try
            {
                var (wasCrawled, returnedPage) = CrawlPage(pageToCrawl, lease);
                crawledPage = returnedPage;
                // Decides between processing, a single Chrome retry and skipping; see
                // NextActionAfterRequest.
                var action = NextActionAfterRequest(pageToCrawl, wasCrawled, returnedPage);

                // Only one retry is possible: incrementing RetryCount makes the second decision
                // return Process or Skip, never Retry.
                if (action == ChromeFailureAction.Retry)
                {
                    if (_repeatedEvents.ShouldLog(Logger, ChromeRetryTemplate))
                    {
                        Logger.Debug(ChromeRetryTemplate, pageToCrawl.Url);
                    }

                    pageToCrawl.RetryCount++;

                    // Retry is only chosen when a page was returned, so this returns a non-null
                    // page to the pool; crawledPage is cleared so finally does not return it
                    // twice.
                    ObjectPoolRegistry.CrawledPagePool.Return(returnedPage);
                    crawledPage = null;
                    var retryResult = CrawlPage(pageToCrawl, lease);
                    wasCrawled = retryResult.wasCrawled;
                    returnedPage = retryResult.crawledPage;
                    crawledPage = returnedPage;

                    action = NextActionAfterRequest(pageToCrawl, wasCrawled, returnedPage);
                }

                if (action == ChromeFailureAction.Process)
                {
                    // A retry that still reports Chrome as not running reaches this point as
                    // Process and is handled like any other response.
                    ProcessPage(returnedPage, lease);
                }
            }
            catch (ObjectDisposedException)
            {
                throw; // Re-throw to be handled by scheduler
            }
            catch (OperationCanceledException)
            {
                throw; // Re-throw cancellation
            }
            catch (Exception ex)
            {
                ex.Data["Url"] = pageToCrawl.Url;
                throw; // Re-throw to be handled by scheduler
            }
            finally
            {
                if (fireSingleCrawlerEvents)
                {
                    FirePageCrawlProcessedEvent(pageToCrawl);
                }

                // Paired with the handler slot, and done even on failure so the count cannot
                // drift.
                Interlocked.Decrement(ref _runningThreads);

                // Each finished page refreshes the stop flags the scheduler polls.
                PostProcessPageChecks();

                // Return objects to pools
                if (pageToCrawl != null)
                {
                    // This method owns both pooled objects for the attempt and returns them once
                    // the page is fully handled.
                    ObjectPoolRegistry.PageToCrawlPool.Return(pageToCrawl);
                }
                if (crawledPage != null)
                {
                    ObjectPoolRegistry.CrawledPagePool.Return(crawledPage);
                }
            }
        }

        private void ScheduleUrisWithThreadLimitedCrawl()
        {
            // The async worker loop runs on the thread pool while this thread blocks. A cancelled
            // token makes Wait throw OperationCanceledException, which StartCrawl catches; the
            // loop itself then stops on its next StopSchedulingNewUris poll.
            Task.Run(async () =>
            {
                try
                {
                    await ScheduleUrisWithRateLimitedCrawl()
                        .ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    // Expected during cancellation
                }
                catch (OperationCanceledException)
                {
                    // Expected during cancellation
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error whilst crawling and processing {Url}", _crawlContext.RootUri);
                }
                
            }, _crawlContext.CancellationTokenSource.Token)
            .Wait(_crawlContext.CancellationTokenSource.Token);            
        }

        /// <summary>
        /// Outcome of one fetch attempt: process the response, fetch once more, or drop it.
        /// </summary>
        private enum ChromeFailureAction
        {
            Process,
            Retry,
            Skip
        }

        private ChromeFailureAction NextActionAfterRequest(PageToCrawl pageToCrawl,
            bool wasCrawled, CrawledPage crawledPage)
        {
            // Only the Browser crawler can report Chrome as not running; HTTP responses never
            // trigger a retry through this flag.
            bool chromeFailed = crawledPage != null
                && _crawlContext.CrawlConfiguration.CrawlerType == CrawlerType.Browser
                && crawledPage.ChromeNotRunning;

            // A normal fetch is processed. Because CrawlPage returns a page only together with
            // wasCrawled true, reaching the checks below with a page means Chrome reported not
            // running.
            if (wasCrawled && !chromeFailed)
            {
                return ChromeFailureAction.Process;
            }

            // When Chrome cannot be relaunched the whole crawl hard-stops. Marking cancellation as
            // reported keeps CheckForCancellationRequest from overwriting this ReasonStopped.
            if (ChromeProcess.FatalChromeLaunchError)
            {
                _crawlStopReported = true; 
                _crawlResult.ReasonStopped = "The Chrome Crawler failed to restart.";
                _crawlContext.IsCrawlHardStopRequested = true;
                _crawlCancellationReported = true;
                return ChromeFailureAction.Skip;
            }

            // No response at all: nothing to retry or process.
            if (crawledPage == null)
            {
                return ChromeFailureAction.Skip;
            }

            // A first Chrome failure (RetryCount 0) is retried; after the increment in
            // ProcessSingleCrawlAsync the same failure is processed as it stands.
            return pageToCrawl.RetryCount == 0
                ? ChromeFailureAction.Retry
                : ChromeFailureAction.Process;
        }

        private void LoadUriExclusionLookups()
        {
            // Matching uses the path only, without the query, for all three directive lists.
            bool includePathAndQuery = false;
            _includedUriPathLookup = new UriPathDirectiveLookup(_crawlContext.CrawlConfiguration.IncludeUrls, includePathAndQuery);
            _excludedUriPathLookup = new UriPathDirectiveLookup(_crawlContext.CrawlConfiguration.ExcludedUrls, includePathAndQuery);
            _excludedExternalUriPathLookup = new UriPathDirectiveLookup(_crawlContext.CrawlConfiguration.ExcludedExternalUrlList, includePathAndQuery);
            _parameterLookup = new UrlParameterDecisionMaker(_crawlContext.CrawlConfiguration);
            // Host lists for external HTML and external resources; IsExcludedHost chooses which
            // list applies.
            _excludedHtmlHosts = new HostLookup(Logger, _crawlContext.CrawlConfiguration.ExcludedHtmlHosts);
            _excludedResourceHosts = new HostLookup(Logger, _crawlContext.CrawlConfiguration.ExcludedResourceHosts);
        }

        protected void FirePageAlreadyCrawledEvent(PageToCrawl pageToCrawl)
        {
            // Null pages are ignored, so callers may pass a pool result without checking it.
            if (this.PageAlreadyCrawled != null && pageToCrawl != null)
            {
                PageAlreadyCrawled.Invoke(pageToCrawl);
            }
        }

        protected void FirePageCrawlProcessing(PageToCrawl pageToCrawl)
        {
            if (PageCrawlProcessing != null && pageToCrawl != null)
            {
                PageCrawlProcessing.Invoke(pageToCrawl);
            }
        }

        protected void FirePageCrawlProcessedEvent(PageToCrawl pageToCrawl)
        {
            if (PageCrawlProcessed != null && pageToCrawl != null)
            {
                PageCrawlProcessed?.Invoke(pageToCrawl);
            }
        }      

        /// <summary>
        /// Results publish unless the scheduler reports that it has stopped accepting pages. Even
        /// then they publish, unless the scheduler also retains dispatch evidence until commit, in
        /// which case the result is withheld.
        /// </summary>
        internal static bool CanPublishResult(IPageScheduler scheduler)
        {
            if (scheduler is not IPageSchedulerShutdownState { HasStoppedAcceptingPages: true })
            {
                return true;
            }

            // A write-capable fence in retained-attempt mode may still yield this pre-dispatch
            // attempt to another runner. Its losing runner records check-in-limited telemetry;
            // admitted attempts commit their result before the owning runner yields.
            return scheduler is not IRetryOwnershipAware
            {
                RetainDispatchEvidenceUntilCommitted: true
            };
        }

        /// <summary>
        /// A resource the scheduler recorded on this call always publishes; one recorded on an
        /// earlier attempt never does; otherwise the page rule in CanPublishResult decides.
        /// </summary>
        internal static bool CanPublishResourceResult(
            IPageScheduler scheduler, bool recorded, bool alreadyRecorded) =>
            recorded || (!alreadyRecorded && CanPublishResult(scheduler));

        /// <summary>
        /// Runs synchronously despite its name; every crawl outcome, including failures and
        /// redirects, ends here.
        /// </summary>
        protected void FirePageCrawlCompletedEventAsync(CrawledPage crawledPage)
        {
            if (crawledPage != null)
            {
                // A withheld result is counted on the gate, so the pause or resume logic knows
                // pages finished without publishing.
                if (!CanPublishResult(PageScheduler))
                {
                    _rateLimitRecovery?.MarkResultWithheld();

                    // Only the first withheld result per crawler logs at Information, because
                    // _withheldResultReported moves from 0 to 1 exactly once.
                    var level = Interlocked.Exchange(ref _withheldResultReported, 1) == 0
                        ? Serilog.Events.LogEventLevel.Information
                        : Serilog.Events.LogEventLevel.Debug;

                    Logger.Write(level,
                        "The page scheduler has stopped accepting pages, so the result for {Url} was withheld; results of pages still being processed are withheld until the audit resumes, when each page is crawled again from the pause snapshot {WebsiteAuditCrawlId}",
                        crawledPage.Uri?.AbsoluteUri, _websiteAuditCrawl?.Id);
                    return;
                }

                PublishResult(crawledPage);
            }
        }

        /// <summary>
        /// Records the page as crawled and raises <see cref="PageCrawledSuccessfully"/> — the
        /// persistence and analyser hand-off. Only ever called behind <see cref="CanPublishResult"/>,
        /// so a paused or stopping crawl keeps work queued for a later resume.
        /// </summary>
        private void PublishResult(CrawledPage crawledPage)
        {
            // The scheduler's crawled count is raised before subscribers run, so they see a count
            // that already includes this page.
            PageScheduler.IncrementCrawled(crawledPage);

            if (PageCrawledSuccessfully != null)
            {
                PageCrawledSuccessfully.Invoke(crawledPage);
            }
        }

        /// <summary>
        /// Records a resource through the scheduler and publishes its result. A resource
        /// already recorded on an earlier attempt is not published again.
        /// </summary>
        internal void RecordAndPublishResourceResult(CrawledPage resource)
        {
            // The scheduler both records the resource and reports whether an earlier attempt
            // already did so.
            var recorded = PageScheduler.AddAsScheduledAndCrawled(resource,
                out var alreadyRecorded);

            if (!CanPublishResourceResult(PageScheduler, recorded, alreadyRecorded))
            {
                // Duplicates are not withheld results, so they are not counted on the gate.
                if (alreadyRecorded)
                {
                    Logger.Debug(
                        "The resource {Url} was already recorded, so its result was not published again",
                        resource.Uri?.AbsoluteUri);
                    return;
                }

                // Only an unrecorded, unpublishable resource counts as withheld.
                _rateLimitRecovery?.MarkResultWithheld();

                var level = Interlocked.Exchange(ref _withheldResultReported, 1) == 0
                    ? Serilog.Events.LogEventLevel.Information
                    : Serilog.Events.LogEventLevel.Debug;

                Logger.Write(level,
                    "The page scheduler has stopped accepting pages and did not record the resource {Url}, so its result was withheld; results of pages still being processed are withheld until the audit resumes, when the resource is saved with the page that loaded it {WebsiteAuditCrawlId}",
                    resource.Uri?.AbsoluteUri, _websiteAuditCrawl?.Id);
                return;
            }

            PublishResult(resource);
        }

        protected void FirePageCrawlDisallowedEventAsync(PageToCrawl pageToCrawl, string reason,
            string disallowRobotsTxtDirective = null)
        {
            // Disallowed URLs are reported only when saving them is on and crawling them is off;
            // if they are crawled, they are reported as normal pages instead.
            if (!_crawlContext.CrawlConfiguration.SaveDisallowedUrls)
            {
                return;
            }
            if (_crawlContext.CrawlConfiguration.CrawlDisallowedUrls)
            {
                return;
            }

            if (PageCrawlDisallowed != null && pageToCrawl != null)
            {
                Logger.Debug("Firing PageCrawlDisallowed event for {Url} with reason {Reason}", pageToCrawl.Uri, reason);
                PageCrawlDisallowed.Invoke(pageToCrawl, reason, disallowRobotsTxtDirective);
            }
        }

        protected void LogDisallowedUri(Uri uri)
        {
            // Logging only; no scheduling state changes.
            CrawlerLoggingHelper.DisallowedUrl(Logger, uri);
        }

        /// <summary>
        /// Records a URI as excluded so it is never scheduled. The scheduler decides
        /// the state transition.
        /// </summary>
        protected void ExcludeFromScheduling(Uri uri, long uriHash)
        {
            // Only the hash reaches the scheduler; the Uri parameter is not used.
            PageScheduler.Exclude(uriHash);
        }

        protected void FireEventLog(string message)
        {
            Log?.Invoke(message);
        }
 

        private (bool wasCrawled, CrawledPage crawledPage) CrawlPage(PageToCrawl pageToCrawl,
            AdmissionLease lease = null)
        {
            // A stopped crawler returns not-crawled without touching the requester, so nothing is
            // recorded for the page.
            if (pageToCrawl == null || _isStopped)
                return (false, null);

            // wasCrawled from SendRequest is false only on cancellation or when resource analysis
            // is off; a true flag with a null page means the fetch failed.
            var (wasCrawled, crawledPage) = SendRequest(pageToCrawl);
            if (crawledPage is null)
            {
                // Retained-retry attempt with no usable result: keep it pending for another
                // attempt rather than recording a failed crawl.
                if (wasCrawled
                    && lease is not null
                    && _rateLimitObserver?.Observe(lease, pageToCrawl, crawledPage: null) == RateLimitAttemptResolution.PendingRetry)
                {
                    Logger.Warning(
                        "{AttemptKind} for {Url} had no usable response; kept pending for another attempt",
                        lease.Kind, pageToCrawl.Uri.AbsoluteUri);
                    return (false, null);
                }

                // A real failure is recorded as a synthetic failed page and published, so the URL
                // still appears in the results.
                if (wasCrawled)
                {
                    if (_repeatedEvents.ShouldLog(Logger, CrawlFailedTemplate))
                    {
                        Logger.Debug(CrawlFailedTemplate, pageToCrawl.Uri.AbsoluteUri);
                    }
                    CrawlerLoggingHelper.ExcludedUrl(Logger, pageToCrawl.Uri);

                    crawledPage = CreateFailedCrawlPage(pageToCrawl);
                    FirePageCrawlCompletedEventAsync(crawledPage);
                }
                // Callers see not-crawled in both cases, so ProcessPage never runs for a failed
                // fetch.
                return (false, null);
            }
            return (true, crawledPage);
        }

        private (bool wasCrawled, CrawledPage crawledPage) SendRequest(PageToCrawl pageToCrawl)
        {
            CrawledPage crawledPage = null;
            try
            {
                // Cleared on every attempt, so a flag from an earlier attempt does not carry into
                // this request.
                pageToCrawl.IsRetry = false;

                // A URI is fetched as a resource unless it has an HTML extension and either comes
                // from a non-HTML source or has a known resource extension. For example "logo.png"
                // linked from an anchor goes the resource route, while "about.html" is always
                // fetched as a page.
                var isHtmlResponse = pageToCrawl.Source.IsHtmlSource();
                var isHtmlFile = UriHelper.IsHtmlExtension(pageToCrawl.Uri);
                // Treat well-known image and static-asset extensions as resources,
                // even when the declared source is HTML.
                var isKnownResourceUrl = pageToCrawl.Uri.HasResourceExtension();

                if (!isHtmlFile && (!isHtmlResponse || isKnownResourceUrl))
                {
                    // With resource analysis off, resources are neither fetched nor recorded as
                    // failures.
                    if (!_crawlContext.CrawlConfiguration.ResourceAnalysis)
                    {
                        return (false, null);
                    }

                    crawledPage = FetchPageResourceUrlHttpStatus(pageToCrawl);
                }
                else
                {
                    // Hreflang and AMP links count as pages to fetch in full only when their
                    // analysis is on.
                    var isInternationalHtmlPage =
                        _crawlContext.CrawlConfiguration.InternationalAnalysis && pageToCrawl.Source switch
                        {
                            UriSource.HreflangLink or UriSource.HreflangHTTPHeader or UriSource
                                .XMLSitemapHreflang => true,
                            _ => false
                        };

                    var isAmpHtmlPage = _crawlContext.CrawlConfiguration.CrawlAmpUrls &&
                                        pageToCrawl.Source == UriSource.AMP_HTML_Link;

                    // External pages get only a status request, unless they are hreflang or AMP
                    // pages admitted above.
                    var allowCrawlOnDomain = pageToCrawl.IsInternal;

                    if (allowCrawlOnDomain == false && (isInternationalHtmlPage || isAmpHtmlPage))
                    {
                        allowCrawlOnDomain = true;
                    }

                    if (allowCrawlOnDomain)
                    {
                        bool doFrontEndAudit = false;

                        // Front-end audits run only with the Browser crawler. WebVitalsSample 0
                        // audits every page; otherwise root pages are skipped here and other pages
                        // are sampled by counter.
                        if (_crawlContext.CrawlConfiguration.CrawlerType == CrawlerType.Browser &&
                            _crawlContext.CrawlConfiguration.DoFrontEndAudit)
                        {
                            if (_crawlContext.CrawlConfiguration.WebVitalsSample == 0)
                            {
                                doFrontEndAudit = true;
                            }
                            else if (!pageToCrawl.IsRoot)
                            {
                                // Sampling trace with WebVitalsSample 5: counter values 0, 1 and 2
                                // never audit, 3 and 4 do not divide by 5, and the page seen at
                                // counter 5 is audited, then 10, 15 and so on.
                                using (_webVitalsLock.EnterScope())
                                {
                                    if (_webVitalUrls > 2)
                                    {
                                        doFrontEndAudit = (_webVitalUrls % _crawlContext.CrawlConfiguration.WebVitalsSample) == 0;
                                    }

                                    _webVitalUrls += 1;
                                }

                            }
                        }

                        // The download decision is a callback into the decision maker, and the
                        // Accept-Language may vary per URI under international analysis.
                        crawledPage = _pageRequester.MakeRequest(pageToCrawl, _websiteAuditCrawl, Logger, ShouldDownloadPageContentWrapper, GetAcceptLanguage(pageToCrawl.Uri), doFrontEndAudit);
                    }
                    else
                    {
                        crawledPage = _pageRequester.MakeHttpStatusRequest(pageToCrawl, Logger);
                    }
                }
            }
            catch (Exception exception)
            {
                // The exception is only logged and crawledPage stays null, so the null-page
                // handling below decides the outcome.
                LogSendRequestFailed(exception, pageToCrawl);
            }

            // A null page counts as crawled unless the token was cancelled, which sends CrawlPage
            // down its failed-page path.
            if (crawledPage == null)
            {
                return (!CancellationTokenSource.IsCancellationRequested, null);
            }

            // A response that arrives after cancellation is discarded and reported as not crawled.
            if (CancellationTokenSource.IsCancellationRequested)
            {
                return (false, null);
            }

            // TTFB can remain at 0 if timing data wasn't captured; fall back to the
            // request duration.
            CalculateTimeToFirstByteAndLog(pageToCrawl, crawledPage);

            // Bodies over MaxPageSizeInBytes are dropped and their buffer is returned to the pool;
            // the page continues with status and headers only.
            if (crawledPage.Data?.DataLength > _crawlContext.CrawlConfiguration.MaxPageSizeInBytes)
            {
                ObjectPoolRegistry.PageDataPool.Return(crawledPage.Data);
                crawledPage.Data = null;
            }

            if (pageToCrawl != null)
            {
                // Copies the scheduling fields from the page to crawl onto the response.
                CrawledPageMapper.MapToCrawledPage(pageToCrawl, crawledPage);
            }

            return (true, crawledPage);
        }

        private void CalculateTimeToFirstByteAndLog(PageToCrawl pageToCrawl, CrawledPage crawledPage)
        {
            // Fallback trace: a request started at 0 ms and completed at 250 ms gets a TTFB of
            // 250. A zero or negative duration leaves TTFB at 0.
            if (crawledPage.TimeToFirstByte == 0)
            {
                var durationTimeSpan = crawledPage.RequestCompleted - crawledPage.RequestStarted;
                var durationTotalMilliseconds = durationTimeSpan.TotalMilliseconds;

                if (durationTotalMilliseconds > 0)
                {
                    crawledPage.TimeToFirstByte = durationTotalMilliseconds;
                }
            }

            // Pass the resolved TTFB to the scheduler.
            PageScheduler.AddCrawledTimeToFirstByte(pageToCrawl.IsInternal, crawledPage.TimeToFirstByte);
        }

        private CrawledPage FetchPageResourceUrlHttpStatus(PageToCrawl pageToCrawl)
        {
            // Resources only need a status request; no body is downloaded.
            CrawledPage crawledPage = _pageRequester.MakeHttpStatusRequest(pageToCrawl, Logger);
            if (crawledPage?.HttpWebResponse != null)
            {
                // Servers that label images as text, unknown or nothing get an image content type
                // from the URL ending; for example "/img/a.webp" served as "text/plain" becomes
                // "image/webp". The check uses PathAndQuery, so a query string after the extension
                // prevents the match.
                if (crawledPage.ContentType.IsNullOrEmpty() ||
                    crawledPage.ContentType.IndexOf("text", StringComparison.InvariantCultureIgnoreCase) > -1 ||
                    string.Equals(crawledPage.ContentType, "unknown", StringComparison.Ordinal))
                {
                    if (crawledPage.Uri.PathAndQuery.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                    {
                        crawledPage.HttpWebResponse.ContentType = "image/webp";
                    }
                    else if (crawledPage.Uri.PathAndQuery.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    {
                        crawledPage.HttpWebResponse.ContentType = "image/jpg";
                    }
                    else if (crawledPage.Uri.PathAndQuery.EndsWith(".avif", StringComparison.OrdinalIgnoreCase))
                    {
                        crawledPage.HttpWebResponse.ContentType = "image/avif";
                    }
                    else if (crawledPage.Uri.PathAndQuery.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                    {
                        crawledPage.HttpWebResponse.ContentType = "image/gif";
                    }
                    else if (crawledPage.Uri.PathAndQuery.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    {
                        crawledPage.HttpWebResponse.ContentType = "image/png";
                    }
                }
            }
            return crawledPage;
        }

        private void ProcessPage(CrawledPage crawledPage, AdmissionLease lease = null)
        {
            // A stopped crawler discards the response without publishing it.
            if (_isStopped)
            {
                return;
            }

            try
            {
                // Cancellation throws here and is swallowed by the empty catch below, so the page
                // is silently dropped.
                ThrowIfCancellationRequested();

                // Retained-retry attempts observe the response first; an attempt kept pending
                // for a retry is not processed any further here.
                if (lease is not null && _rateLimitObserver?.Observe(lease, crawledPage, crawledPage)
                        == RateLimitAttemptResolution.PendingRetry)
                {
                    if (crawledPage.HttpWebResponse?.StatusCode == null)
                    {
                        TrackConnectivityFailure(crawledPage);
                    }

                    return;
                }

                // This page is the target of a redirect scheduled by ProcessRedirect. A target
                // already scheduled or excluded is dropped; otherwise its hash is excluded so no
                // other link reschedules it.
                if (crawledPage.RedirectedFrom != null && crawledPage.RedirectType != RedirectType.None)
                {
                    if (PageScheduler.IsExcludedOrScheduled(crawledPage.UriHash))
                    {
                        return;
                    }
                    ExcludeFromScheduling(crawledPage.Uri, crawledPage.UriHash);

                    // The target's identity is copied onto the first page of the chain, and the
                    // first page is the result that gets published.
                    var firstPage = crawledPage.RedirectedFrom;
                    if (firstPage.RedirectLoop || firstPage.UriHash == crawledPage.UriHash)
                    {
                        Logger.Debug("Redirect loop detected for {Url}, skipping processing", crawledPage.Uri.AbsoluteUri);
                        return;
                    }

                    MapRedirect(crawledPage, firstPage);
                    FirePageCrawlCompletedEventAsync(firstPage);
                    return;
                }

                // Sets RedirectType as a side effect; the target is scheduled and this page is
                // published as the redirect record.
                if (IsRedirect(crawledPage))
                {
                    ProcessRedirect(crawledPage);
                    FirePageCrawlCompletedEventAsync(crawledPage);
                    return;
                }

                var statusCode = crawledPage.HttpWebResponse?.StatusCode;
                // With no status code, navigation and socket failures may count toward the
                // dropped-connection limit. Any other missing status falls through to the host
                // checks below.
                if (statusCode == null)
                {
                    Logger.Debug("No status code received for {Url} with source {Source}", crawledPage.Uri.AbsoluteUri, crawledPage.Source);
                    var baseException = crawledPage?.Exception?.GetBaseException();

                    if (baseException is NavigationException navigationException)
                    {
                        if (IsDroppedConnection(navigationException))
                        {
                            Logger.Warning(navigationException, "Chrome navigation error for {Url}", crawledPage.Uri.AbsoluteUri);
                            HandleDroppedConnection(crawledPage);
                        }

                        FirePageCrawlCompletedEventAsync(crawledPage);
                        return;
                    }
                    else if (baseException is SocketException socketException)
                    {
                        var socketErrorCode = socketException.SocketErrorCode;
                        Logger.Debug("Socket exception for {Url}: {SocketErrorCode}", crawledPage.Uri.AbsoluteUri, socketErrorCode);

                        if (IsDroppedConnection(socketException))
                        {
                            Logger.Debug("Handling dropped connection due to socket error {SocketErrorCode} for {Url}", socketErrorCode, crawledPage.Uri.AbsoluteUri);
                            HandleDroppedConnection(crawledPage);
                        }

                        FirePageCrawlCompletedEventAsync(crawledPage);
                        return;
                    }
                }

                var isHtmlPage = crawledPage.IsHtml();

                // External pages feed the blocked-host repository and are published without link
                // parsing.
                if (!crawledPage.IsInternal)
                {
                    var errorRepository = PageScheduler.BlockedExternalHostErrorRepository;
                    var uriHostHash = crawledPage.UriHostHash;
                    var host = crawledPage.Uri.Host;

                    // A missing status is recorded only as an error, while a 429 and the listed
                    // failure codes add a block that CanPageBeScheduled later enforces for that
                    // host.
                    if (statusCode == null)
                    {
                        errorRepository.AddError(uriHostHash, host,
                            BlockedExternalHostReason.NullStatusCode);
                    }
                    else if (statusCode.GetValueOrDefault().TooManyRequests())
                    {
                        Logger.Warning("Adding external host block for {Url} due to 429 Too Many Requests", crawledPage.Uri.AbsoluteUri);
                        errorRepository.AddBlock(uriHostHash, host,
                            BlockedExternalHostReason.TooManyRequests);
                    }
                    else if (statusCode.GetValueOrDefault().IsBlockedOrForbidden())
                    {
                        // Only the listed codes block a host; other codes that pass
                        // IsBlockedOrForbidden record nothing.
                        switch (statusCode)
                        {
                            case HttpStatusCode.Unauthorized:
                            case HttpStatusCode.Forbidden:
                            case HttpStatusCode.NotImplemented:
                                errorRepository.AddBlock(uriHostHash, host,
                                    BlockedExternalHostReason.BlockedOrForbidden);
                                break;
                            case HttpStatusCode.InternalServerError:
                            case HttpStatusCode.ServiceUnavailable:
                            case HttpStatusCode.BadGateway:
                            case HttpStatusCode.HttpVersionNotSupported:
                            case HttpStatusCode.RequestTimeout:
                            case HttpStatusCode.GatewayTimeout:
                            case HttpStatusCode.MethodNotAllowed:
                            case HttpStatusCode.NonAuthoritativeInformation:
                            case HttpStatusCode.BadRequest:
                            case HttpStatusCode.UseProxy:
                            case HttpStatusCode.NotAcceptable:
                                errorRepository.AddBlock(uriHostHash, host,
                                    BlockedExternalHostReason.ServerError);
                                break;
                        }
                    }

                    FirePageCrawlCompletedEventAsync(crawledPage);
                    return;
                }


                if (statusCode != null)
                {
                    // Any internal status resets the dropped-connection counter, so only
                    // consecutive failures reach the limit in HandleDroppedConnection.
                    _crawlContext.DroppedConnections = 0;

                    // A 429 that reaches this point is accepted as the page's terminal result.
                    if (statusCode.GetValueOrDefault() == HttpStatusCode.TooManyRequests)
                    {
                        Logger.Warning(
                            "Internal HTTP 429 accepted as the terminal result for {Url}. RecoveryConfigured={RecoveryConfigured} AttemptKind={AttemptKind} Attempt={AttemptNumber} RetryAfterPresent={RetryAfterPresent}",
                            crawledPage.Uri.AbsoluteUri, _rateLimitObserver is not null, lease?.Kind,
                            lease?.AttemptNumber,
                            !string.IsNullOrEmpty(crawledPage.HttpWebResponse?.Headers?["Retry-After"]));
                        FirePageCrawlCompletedEventAsync(crawledPage);
                        return;
                    }

                    // Only successful internal HTML is checked for noindex and parsed for links;
                    // all other internal responses fall through to the publish at the end.
                    if (isHtmlPage && statusCode.GetValueOrDefault().IsOk(_crawlContext.CrawlConfiguration.CollectHttpResponseDataWhenExceptionThrown))
                    {
                        if (!crawledPage.HasHtml)
                        {
                            Logger.Debug("No HTML content downloaded for {Url} with source {Source}", crawledPage.Uri.AbsoluteUri, crawledPage.Source);
                            FirePageCrawlCompletedEventAsync(crawledPage);
                            return;
                        }

                        // Noindex is checked in order: X-Robots-Tag header, meta robots, then the
                        // meta tag named after the robots user agent. A match fires a disallowed
                        // event instead of publishing, and content containing "none" counts the
                        // same as "noindex".
                        if (_crawlContext.CrawlConfiguration.CrawlNoindexedUrls == false)
                        {
                            // Check HTTP header X-Robots-Tag
                            var hasHttpNoindex = RobotsAnalyzer.HasHttpNoindex(crawledPage.HttpWebResponse, "*");
                            if (hasHttpNoindex == true)
                            {
                                Logger.Debug("HTTP noindex header found for {Url}", crawledPage.Uri.AbsoluteUri);
                                CrawlerLoggingHelper.DisallowedNoindexUrl(Logger, crawledPage.Uri);
                                FirePageCrawlDisallowedEventAsync(crawledPage, "Noindex", string.Empty);
                                return;
                            }

                            // Check meta robots tag in HTML
                            var metaRobots = crawledPage.ResponseDom?.MetaByName("robots")?.GetAttribute("content");
                            if (!string.IsNullOrEmpty(metaRobots))
                            {
                                if (metaRobots.IndexOf("noindex", StringComparison.OrdinalIgnoreCase) > -1 ||
                                    metaRobots.IndexOf("none", StringComparison.OrdinalIgnoreCase) > -1)
                                {
                                    Logger.Debug("Meta robots noindex directive found for {Url}: {RobotsContent}", crawledPage.Uri.AbsoluteUri, metaRobots);
                                    CrawlerLoggingHelper.DisallowedNoindexUrl(Logger, crawledPage.Uri);
                                    FirePageCrawlDisallowedEventAsync(crawledPage, "Noindex", string.Empty);
                                    return;
                                }
                            }

                            // Check bot-specific meta tag
                            var botNoindex = crawledPage.ResponseDom?.MetaByName(_crawlContext.CrawlConfiguration.RobotsDotTextUserAgentString)?.GetAttribute("content");
                            if (!string.IsNullOrEmpty(botNoindex))
                            {
                                if (botNoindex.IndexOf("noindex", StringComparison.OrdinalIgnoreCase) > -1 ||
                                    botNoindex.IndexOf("none", StringComparison.OrdinalIgnoreCase) > -1)
                                {
                                    Logger.Debug("Bot-specific noindex directive found for {Url}: {BotContent}", crawledPage.Uri.AbsoluteUri, botNoindex);
                                    CrawlerLoggingHelper.DisallowedNoindexUrl(Logger, crawledPage.Uri);
                                    FirePageCrawlDisallowedEventAsync(crawledPage, "Noindex", string.Empty);
                                    return;
                                }
                            }
                        }

                        // Links are parsed only at depths up to the sitemap depth and when the
                        // decision maker allows it; anchor bookmarks are kept only strictly below
                        // that depth.
                        var shouldParseAnchors = CanParseAnchorUris(crawledPage);
                        var isCrawling = shouldParseAnchors && crawledPage.CrawlDepth < PageToCrawl.DefaultSitemapDepth;
                        crawledPage.ParsedUris = UriParser.Parse(
                            new UriParserOptions
                            {
                                HtmlRenderedJavaScript =
                                    _crawlContext.CrawlConfiguration.CrawlerType == CrawlerType.Browser,
                                IncludeAnchors = shouldParseAnchors,
                                Uri = crawledPage.Uri,
                                BaseUri = crawledPage.Uri,
                                RenderedDom = crawledPage.RenderedDom,
                                ResponseDom = crawledPage.ResponseDom,
                                HttpHeaders = crawledPage.HttpWebResponse.Headers,
                                IncludeAnchorBookmarks = isCrawling
                            }
                        );

                        // Resources are scheduled whenever the parser was configured to include
                        // them, even if anchor parsing was refused.
                        var scheduleResources = UriParser.Configuration.IncludeResources;
                        // Anchor scheduling also needs at least one parsed URI.
                        shouldParseAnchors = shouldParseAnchors 
                                    && crawledPage.ParsedUris != null
                                    && crawledPage.ParsedUris.Count > 0;

                        if (!shouldParseAnchors && !scheduleResources)
                        {
                            FirePageCrawlCompletedEventAsync(crawledPage);
                            return;
                        }

                        // Links are queued before the page is published, so the scheduler already
                        // holds its children when subscribers see it.
                        SchedulePageUris(crawledPage, scheduleResources, shouldParseAnchors);
                        FirePageCrawlCompletedEventAsync(crawledPage);
                        return;
                    }
                }

                // Internal responses that are not successful HTML are published without parsing.
                FirePageCrawlCompletedEventAsync(crawledPage);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                if (_repeatedEvents.ShouldLog(Logger, ProcessPageFailedTemplate, exception))
                {
                    Logger.Warning(exception, ProcessPageFailedTemplate,
                        crawledPage.Uri.AbsoluteUri, crawledPage.Source);
                }
            }
        }

        private static bool IsDroppedConnection(Exception exception)
        {
            // Only a few Chrome net errors matched by message text, and a few socket codes, count
            // as lost connectivity; anything else, including null, does not.
            return exception switch
            {
                NavigationException nav =>
                    nav.Message.Contains("ERR_NAME_NOT_RESOLVED", StringComparison.OrdinalIgnoreCase) ||
                    nav.Message.Contains("ERR_CONNECTION_RESET", StringComparison.OrdinalIgnoreCase) ||
                    nav.Message.Contains("ERR_CONNECTION_FAILED", StringComparison.OrdinalIgnoreCase) ||
                    nav.Message.Contains("ERR_ADDRESS_UNREACHABLE", StringComparison.OrdinalIgnoreCase),

                SocketException sock =>
                    sock.SocketErrorCode == SocketError.AddressNotAvailable
                    || sock.SocketErrorCode == SocketError.NetworkDown
                    || sock.SocketErrorCode == SocketError.NetworkUnreachable
                    || sock.SocketErrorCode == SocketError.HostDown
                    || sock.SocketErrorCode == SocketError.HostUnreachable
                    || sock.SocketErrorCode == SocketError.HostNotFound,

                _ => false
            };
        }

        private void TrackConnectivityFailure(CrawledPage crawledPage)
        {
            // Used for pending retries, which skip the status-code branch of ProcessPage.
            var baseException = crawledPage.Exception?.GetBaseException();
            if (IsDroppedConnection(baseException))
            {
                HandleDroppedConnection(crawledPage);
            }
        }

        private void LogSendRequestFailed(Exception e, PageToCrawl pageToCrawl)
        {
            if (_repeatedEvents.ShouldLog(Logger, SendRequestFailedTemplate, e))
            {
                Logger.Warning(e, SendRequestFailedTemplate, pageToCrawl.Uri.AbsoluteUri);
            }
        }

        private void LogConnectivityLost(CrawledPage crawledPage)
        {
            if (_repeatedEvents.ShouldLog(Logger, ConnectivityLostTemplate))
            {
                Logger.Warning(ConnectivityLostTemplate, _crawlContext.DroppedConnections,
                    crawledPage.Uri.AbsoluteUri);
            }
        }

        private void HandleDroppedConnection(CrawledPage crawledPage)
        {
            Logger.Debug("Handling dropped connection for {Url} (Internal: {IsInternal}, SubDomain: {IsSubDomain})", 
                crawledPage.Uri.AbsoluteUri, crawledPage.IsInternal, crawledPage.IsSubDomain);

            // Only internal, non-subdomain pages count toward the limit, so failing external or
            // subdomain hosts cannot stop the crawl.
            if (crawledPage.IsInternal && crawledPage.IsSubDomain == false)
            {
                _crawlContext.DroppedConnections += 1;
                Logger.Debug("Incremented dropped connections count to {DroppedConnections} for {Url}", 
                    _crawlContext.DroppedConnections, crawledPage.Uri.AbsoluteUri);

                // The 21st consecutive drop triggers a connectivity check. If the check does not
                // report a lost connection, counting continues and every further drop checks
                // again.
                if (_crawlContext.DroppedConnections > 20 &&
                    InternetConnectivityVerifier.TryToDetectInternetConnectionStatus(StaticServiceProvider.Common.LokiLogger) ==
                    false)
                {
                    LogConnectivityLost(crawledPage);
                    // Hard stop plus HasDroppedConnection makes StartCrawl return a paused result
                    // with this reason.
                    _crawlContext.ReasonCrawlerStopped = "Network or internet connection dropped";

                    _crawlContext.IsCrawlHardStopRequested = true;
                    _crawlContext.IsCrawlStopRequested = true;
                    _crawlContext.HasDroppedConnection = true;
                }
            }
        }

        /// <summary>
        /// The return value is not used by ProcessPage; false means no redirect target was
        /// scheduled.
        /// </summary>
        private bool ProcessRedirect(CrawledPage crawledPage)
        {
            try
            {
                UriEntry zeroPage = null;
                // With no known target, the Location header is parsed relative to the redirecting
                // page.
                if (crawledPage.RedirectedToUri == null)
                {
                    var location = crawledPage.HttpWebResponse.Location;
                    if (location.IsNullOrEmpty())
                    {
                        return false;
                    }

                    var parsedResult = _uriCache.TryParse(UriType.Redirect, crawledPage.Uri, location);
                    if (!parsedResult.Result)
                    {
                        Logger.Debug("Failed to parse redirect location {Location} from {Url}", location, crawledPage.Uri.AbsoluteUri);
                        return false;
                    }

                    var entry = parsedResult.UriEntry;
                    // External targets on excluded or tracking hosts are dropped before any state
                    // is set.
                    if (!entry.IsInternal && IsExternalHostExcluded(entry.Uri))
                    {
                        return false;
                    }

                    zeroPage = entry;
                    crawledPage.RedirectedToUri = entry.Uri;
                    crawledPage.RedirectedToUrl = entry.OriginalUrl;
                    crawledPage.RedirectedToHash = entry.UriHash;

                    // A self-redirect is flagged as a loop and not scheduled;
                    // CanSchedulePageToCrawl also rejects pages with RedirectLoop set.
                    if (crawledPage.RedirectedToHash == crawledPage.UriHash)
                    {
                        Logger.Debug("Redirect loop detected: {Url} redirects to itself", crawledPage.Uri.AbsoluteUri);
                        crawledPage.RedirectLoop = true;
                        return true;
                    }
                }
                else
                {
                    // A target already known is re-parsed to get its cache entry; a parse failure
                    // leaves zeroPage null and ends below.
                    var parsedResult = _uriCache.TryParse(UriType.Redirect, crawledPage.Uri, crawledPage.RedirectedToUri.AbsoluteUri);
                    if (parsedResult.Result)
                    {
                        zeroPage = parsedResult.UriEntry;
                    }
                    else
                    {
                        Logger.Warning("Failed to parse existing redirect URI {RedirectedToUri}", crawledPage.RedirectedToUri.AbsoluteUri);
                    }
                }

                if (zeroPage is null)
                {
                    return false;
                }

                // Only targets accepted by IsHttpProtocol are followed.
                if (crawledPage.RedirectedToUri == null || !crawledPage.RedirectedToUri.IsHttpProtocol())
                {
                    return false;
                }

                // The target must pass the same filter chain as a parsed link, with the
                // redirecting page's parent as its parent.
                if (CanUriBeScheduled(zeroPage.Uri, zeroPage.UriHash, crawledPage.Source,
                    zeroPage.IsInternal, zeroPage.IsSubdomain, zeroPage.Uri.HasResourceExtension(),
                    out _, crawledPage.ParentUri) == false)
                {
                    return false;
                }

                var page = ObjectPoolRegistry.PageToCrawlPool.Get();
                page.Initialize(zeroPage);
                page.IsRoot = false;
                page.ParentUri = crawledPage.Uri;
                // A redirect target keeps the redirecting page's depth instead of adding one; a
                // nonzero stage depth still pins it.
                page.CrawlDepth = _startCrawlDepth == 0 
                                    ? crawledPage.CrawlDepth 
                                    : _startCrawlDepth;
                // RedirectedFrom links the chain; ProcessPage reads it when the target comes back,
                // to publish the first page.
                page.RedirectedFrom = crawledPage; 
                page.RedirectedFromUri = crawledPage.Uri; 
                page.RedirectedFromHash = crawledPage.UriHash;
                // Counts hops along the chain, starting from the redirecting page's position.
                page.RedirectPosition = crawledPage.RedirectPosition + 1; 
                page.Source = crawledPage.Source;                    
                page.ExpectedLanguage = crawledPage.ExpectedLanguage;

                // Targets from non-HTML sources are checked as resources.
                if (CanSchedulePageToCrawl(page, crawledPage, page.Source.IsHtmlSource() == false))
                {
                    PageScheduler.AddAsScheduled(page);
                    return true;
                }
            }
            catch (Exception processRedirectException)
            {
                if (_repeatedEvents.ShouldLog(Logger, ProcessRedirectFailedTemplate, processRedirectException))
                {
                    Logger.Warning(processRedirectException, ProcessRedirectFailedTemplate, crawledPage.Url);
                }
            }

            return false;
        }

        private bool StopSchedulingNewUris()
        {
            // Refreshing the flags first means a cancellation or hard stop is reflected in the
            // very poll that notices it.
            PostProcessPageChecks();

            return _maximumPagesToCrawlLimitReached
                   || _crawlStopReported
                   || _crawlComplete
                   || _isStopped
                   || CancellationTokenSource.IsCancellationRequested
                   || _crawlContext.RateLimitLifecycleRequest is not null; // Finish/Pause requested
        }

        private void PostProcessPageChecks()
        {
            // Cancellation runs first because it sets the hard-stop flag, so one call turns a
            // cancellation into _crawlStopReported.
            CheckForCancellationRequest();
            CheckForHardStopRequest();
        }

        private void CheckForHardStopRequest()
        {
            if (!_crawlContext.IsCrawlHardStopRequested)
            {
                return;
            }
            if (_crawlStopReported == false)
            {
                _crawlStopReported = true;
            }
        }

        private void CheckForCancellationRequest()
        {
            if (!_crawlContext.CancellationTokenSource.IsCancellationRequested)
            {
                return;
            }
            if (_crawlCancellationReported)
            {
                return;
            }

            // A Stop followed by cancellation reads as a manual stop; cancellation alone reads as
            // an interruption. Either reason replaces any earlier ReasonStopped.
            if (_isStopped)
            {
                _crawlResult.ReasonStopped = "Manually Stopped";

                Logger.ForContext("WebsiteAuditCrawlId", _websiteAuditCrawl.Id)
                    .ForContext("WebsiteAuditId", _websiteAuditCrawl.WebsiteAuditId)
                    .Warning("Audit manually stopped in {Crawler}", _crawlerName);
            }
            else
            {
                _crawlResult.ReasonStopped = "Stopped due to Crawl Interruption";

                Logger.ForContext("WebsiteAuditCrawlId", _websiteAuditCrawl.Id)
                    .ForContext("WebsiteAuditId", _websiteAuditCrawl.WebsiteAuditId)
                    .Information(CancellationStopTemplate, _crawlerName);
            }

            _crawlContext.IsCrawlHardStopRequested = true;
            _crawlCancellationReported = true;
        }

        private static CrawledPage CreateFailedCrawlPage(PageToCrawl pageToCrawl)
        {
            // The synthetic failure page has an exception but no response, and is otherwise mapped
            // from the page that failed.
            var failedPage = ObjectPoolRegistry.CrawledPagePool.Get();
            failedPage.Exception = new Exception("Failed to download URL.");
            CrawledPageMapper.MapToCrawledPage(pageToCrawl, failedPage);
            return failedPage;
        }

        private bool IsRedirect(CrawledPage crawledPage)
        {
            // Order: a type already set, any 3xx status, then for 2xx only a meta refresh in the
            // rendered DOM, then a Refresh header.
            if (crawledPage.RedirectType != RedirectType.None)
            {
                return true;
            }

            if (crawledPage.HttpWebResponse != null &&
                (int)crawledPage.HttpWebResponse.StatusCode >= 300 && (int)crawledPage.HttpWebResponse.StatusCode <= 399)
            {
                // The 3xx range check also tags the page as an HTTP header redirect for later
                // steps.
                crawledPage.RedirectType = RedirectType.HTTPHeader;
                return true;
            }

            if (crawledPage.HttpWebResponse?.StatusCode.IsOk() == true)
            {
                if (crawledPage.HasHtml)
                {
                    // A rendered meta refresh that parses wins over a Refresh header.
                    var metaRefreshValue = crawledPage.RenderedDom?.MetaRefreshUrl();
                    if (metaRefreshValue.IsNotNullOrEmpty())
                    {
                        var parsedResult = _uriCache.TryParse(UriType.Redirect, crawledPage.Uri, metaRefreshValue);
                        if (parsedResult.Result)
                        {
                            var entry = parsedResult.UriEntry;
                            crawledPage.RedirectedToUri = entry.Uri;
                            crawledPage.RedirectedToUrl = entry.OriginalUrl;
                            crawledPage.RedirectedToHash = entry.UriHash;
                            crawledPage.RedirectType = RedirectType.MetaTagRefresh;
                            if (crawledPage.RedirectedToHash == crawledPage.UriHash)
                            {
                                // A refresh to itself is still a redirect, but the loop flag keeps
                                // it from being scheduled.
                                crawledPage.RedirectLoop = true;
                            }
                            return true;
                        }
                    }
                }

                var (isMetaRefresh, metaRefreshUrl) =
                    UriHelper.ParseMetaRefreshUrl(crawledPage.HttpWebResponse.GetResponseHeader("Refresh"));

                if (isMetaRefresh)
                {
                    var parsedResult = _uriCache.TryParse(UriType.Redirect, crawledPage.Uri, metaRefreshUrl);
                    if (parsedResult.Result)
                    {
                        var entry = parsedResult.UriEntry;
                        crawledPage.RedirectedToUri = entry.Uri;
                        crawledPage.RedirectedToUrl = entry.OriginalUrl;
                        crawledPage.RedirectedToHash = entry.UriHash;
                        crawledPage.RedirectType = RedirectType.HTTPHeaderRefresh;
                        if (crawledPage.RedirectedToHash == crawledPage.UriHash)
                        {
                            crawledPage.RedirectLoop = true;
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Throws if cancellation has been requested
        /// </summary>
        protected void ThrowIfCancellationRequested()
        {
            // Throws only when the context has a token source and it is cancelled.
            if (_crawlContext.CancellationTokenSource != null && _crawlContext.CancellationTokenSource.IsCancellationRequested)
            {
                _crawlContext.CancellationTokenSource.Token.ThrowIfCancellationRequested();
            }
        }

        private void InitRootHost()
        {
            var tld = _crawlContext.CrawlConfiguration.Tld;
            // Without a configured TLD, _rootDomainUri stays null.
            if (!tld.IsNotNullOrEmpty())
                return;

            var rootUri = UriHelper.TryCreate(_crawlContext.CrawlConfiguration.Url);
            var host = rootUri.Host;
            var lastSegment = (host.EndsWith(tld, StringComparison.Ordinal) ? host.Substring(0, host.Length - tld.Length) : host.Replace(tld, string.Empty))
                .Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

            _rootDomainUri = UriHelper.TryCreate(rootUri.Scheme + "://" + lastSegment + tld);
        }

        protected decimal RetryAfter(CrawledPage crawledPage)
        {
            // Reset first, so a page without a usable header reports 0 instead of an earlier
            // value.
            crawledPage.RetryAfter = 0M;

            // The Retry-After header is parsed to report the per-URL retry-after value.
            if (crawledPage.HttpWebResponse?.Headers != null)
            {
                string headerValue = crawledPage.HttpWebResponse.GetResponseHeader("Retry-After");

                if (!string.IsNullOrEmpty(headerValue))
                {
                    // HTTP-date: seconds from the last request to the given date.
                    if (crawledPage.LastRequest.HasValue &&
                        DateTime.TryParse(headerValue, CultureInfo.InvariantCulture, out DateTime retryDatePosted))
                    {
                        TimeSpan timespan = retryDatePosted - crawledPage.LastRequest.Value;
                        crawledPage.RetryAfter = (decimal)timespan.TotalSeconds;
                    }
                    // delta-seconds
                    else if (double.TryParse(headerValue, CultureInfo.InvariantCulture, out double seconds))
                    {
                        // Plain seconds: a header of "120" gives 120.
                        crawledPage.RetryAfter = (decimal)seconds;
                    }
                    else
                    {
                        Logger.Debug("Failed to parse Retry-After header value {RetryAfterValue} for {Url}", headerValue, crawledPage.Uri.AbsoluteUri);
                    }
                }
            }

            return crawledPage.RetryAfter;
        }

        private string GetAcceptLanguage(Uri uri)
        {
            // Without international analysis every request uses the single configured
            // Accept-Language.
            if (!this._crawlContext.CrawlConfiguration.InternationalAnalysis)
            {
                return this._crawlContext.CrawlConfiguration.AcceptLanguage;
            }
            return _acceptedLanguageLookup.LanguageCode(uri);
        }

        private static void MapRedirect(CrawledPage src, CrawledPage dest)
        {
            // Copies the redirect target's identity and flags onto the chain's first page. Source
            // and parent are only filled when the first page lacks them, and IsRoot ends up as the
            // source's value.
            dest.Id = src.Id;
            dest.CrawlDepth = src.CrawlDepth;

            if (dest.Source == UriSource.Unknown)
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

            dest.IsInternal = src.IsInternal;
            dest.IsSubDomain = src.IsSubDomain;
            dest.IsRoot = false;
            dest.ExpectedLanguage = src.ExpectedLanguage;
            dest.IsRoot = src.IsRoot;            
            dest.IsNofollow = src.IsNofollow;
            dest.LastRequest = src.LastRequest;
            dest.CrawlStart = src.CrawlStart;
        }

        private bool CanParseAnchorUris(CrawledPage crawledPage)
        {
			// Pages deeper than the sitemap depth never have their links parsed.
			if (crawledPage.CrawlDepth > PageToCrawl.DefaultSitemapDepth)
            {
                return false;
            }

            return _crawlDecisionMaker.ShouldCrawlPageLinks(crawledPage, _crawlContext);
        }

        public bool HasMaximumHtmlPagesBeenScheduled(UriSource source)
        {
            // Only HTML sources are subject to the scheduler's queue limit; resources are never
            // capped here.
            if (source.IsHtmlSource() == false)
            {
                return false;
            }

            return PageScheduler.HasMaxQueueLimitBeenReached();
        }

        internal bool CanUriBeScheduled(Uri uri, long uriHash, UriSource uriSource, bool isInternal, bool isSubdomain, bool isResource, out bool isScheduled, Uri parentUri = null)
        {
            // isScheduled is true only for a URI already queued, which lets callers tell that case
            // apart from a rejection.
            isScheduled = false;

            if (PageScheduler.IsScheduled(uriHash))
            {
                isScheduled = true;
                return false;
            }

            if (PageScheduler.IsExcluded(uriHash))
            {
                return false;
            }

            // With front-end audits on, resources skip every host, path and tracking filter once
            // the duplicate checks pass.
            if ((isResource && _crawlContext.CrawlConfiguration.DoFrontEndAudit))
            {
                return true;
            }

            // External URIs are checked against the HTML or resource host list first.
            if (isInternal == false && IsExcludedHost(uri, isResource))
            {
                return false;
            }

            // External chain: excluded hosts, external path exclusions, source-based rules for
            // non-resources, and tracking patterns for resources. A URI passing all of these is
            // accepted without the internal path and parameter rules. Each rejection is cached as
            // an exclusion only when _enableExcludeUriCache is set.
            if (isInternal == false)
            {
                if (_externalHostDecisionMaker.IsExcluded(uri))
                {
                    if (_enableExcludeUriCache)
                        ExcludeFromScheduling(uri, uriHash);
                    return false;
                }

                if (_excludedExternalUriPathLookup.HasDirectives &&
                    _excludedExternalUriPathLookup.IsPathMatch(uri, uriHash))
                {
                    if (_enableExcludeUriCache)
                        ExcludeFromScheduling(uri, uriHash);
                    return false;
                }

                if (!isResource && !CanScheduleExternalUriByUriSource(uri, uriSource, isSubdomain))
                {
                    if (_enableExcludeUriCache)
                        ExcludeFromScheduling(uri, uriHash);
                    return false;
                }

                // External resources that match third-party tracking patterns are not scheduled,
                // except under DoFrontEndAudit.
                if (isResource && !_crawlContext.CrawlConfiguration.DoFrontEndAudit
                    && _thirdPartyTrackingDecisionMaker.IsBlocked(uri))
                {
                    if (_enableExcludeUriCache)
                        ExcludeFromScheduling(uri, uriHash);
                    return false;
                }

                return true;
            }

            // Internal chain: excluded paths apply only to non-resources, the parameter rule
            // applies to all, and an include list, when present, must match.
            if (!isResource && _excludedUriPathLookup.HasDirectives && _excludedUriPathLookup.IsPathMatch(uri, uriHash))
            {
                if (_enableExcludeUriCache)
                    ExcludeFromScheduling(uri, uriHash);
                return false;
            }

            if (!_parameterLookup.ShouldCrawlParameterisedUri(uri))
            {
                if (_enableExcludeUriCache)
                    ExcludeFromScheduling(uri, uriHash);
                return false;
            }

            if (_includedUriPathLookup.HasDirectives && !_includedUriPathLookup.IsPathMatch(uri, uriHash))
            {
                if (_enableExcludeUriCache)
                    ExcludeFromScheduling(uri, uriHash);
                return false;
            }

            return true;
        }

        private bool IsExcludedHost(Uri uri, bool isResource)
        {
            // A resource is checked only against the resource host list.
            if (isResource && _excludedResourceHosts.ContainsHost(uri))
            {
                return true;
            }

            // A non-resource whose extension UriHelper does not treat as HTML becomes a resource
            // at this point; since the resource list was already checked, it then matches neither
            // list.
            if (isResource == false)
            {
                isResource = UriHelper.IsHtmlExtension(uri) == false;
            }

            if (isResource == false && _excludedHtmlHosts.ContainsHost(uri))
            {
                return true;
            }

            return false;
        }

        protected bool CanPageBeScheduled(PageToCrawl pageToCrawl, CrawledPage crawledPage = null)
        {
            // Once either limit is reached, every later page is refused without calling the
            // decision maker.
            if (_maximumPagesToCrawlLimitReached || _maximumDepthReached)
            {
                return false;
            }

            // External hosts blocked by earlier 429 or failure responses refuse all further pages.
            if (!pageToCrawl.IsInternal && PageScheduler.BlockedExternalHostErrorRepository.IsBlocked(pageToCrawl.UriHostHash))
            {
                return false;

            }

            // The decision maker may raise the context's limit flags as a side effect; they are
            // copied into the sticky fields below.
            var shouldCrawl = _crawlDecisionMaker.ShouldCrawlPage(crawledPage, pageToCrawl, _crawlContext);

            if (_crawlContext.MaximumUrlsReached)
            {
                Logger.Warning("Maximum HTML Page limit reached, setting flag for {Url}", pageToCrawl.Uri);
                _maximumPagesToCrawlLimitReached = true;
            }

            if (_crawlContext.MaximumDepthReached)
            {
                // Fires on every call made while the context reports maximum depth.
                MaxCrawlDepthReached?.Invoke();

                Logger.Warning("Maximum depth reached, setting flag for {Url}", pageToCrawl.Uri);
                _maximumDepthReached = true;
            }

            return shouldCrawl;
        }

        private bool CanScheduleExternalUriByUriSource(Uri uri, UriSource uriSource, bool isSubdomain)
        {
            // AMP and hreflang sources bypass the external-URL setting when their analysis is on.
            if (uriSource == UriSource.AMP_HTML_Link && _crawlContext.CrawlConfiguration.CrawlAmpUrls)
            {
                return true;
            }

            if (uriSource is UriSource.HreflangHTTPHeader or UriSource.HreflangLink or UriSource.XMLSitemapHreflang &&
                _crawlContext.CrawlConfiguration.InternationalAnalysis)
            {
                return true;
            }

            // Other external hosts follow the ExternalUrls setting; subdomains defer to the
            // subdomain decision maker.
            if (isSubdomain is false)
            {
                return _crawlContext.CrawlConfiguration.ExternalUrls;
            }

            return _crawlerProcessOptions.SubdomainDecisionMaker.CanSchedule(uri);
        }

        protected bool IsDisallowed(UriEntry uriEntry, UriSource uriSource, out string disallowedRuleUsed)
        {
            disallowedRuleUsed = null;

            if (uriEntry.IsInternal is false)
            {
                // Robots.txt is checked only for internal URIs; the matched rule comes back
                // through the out parameter.
                return false; // We don't check external URLs
            }

            return _schedulerRobotsDotText?.IsAllowed(uriEntry, uriSource, out disallowedRuleUsed) != true;
        }

        protected bool CanSchedulePageToCrawl(PageToCrawl page, CrawledPage crawledPage = null, bool isResource = false)
        {
            // Redirect loops are never scheduled.
            if (page.RedirectLoop)
            {
                return false;
            }

            if (CanPageBeScheduled(page, crawledPage))
            {
                // Outside sample crawls an accepted page is scheduled; in sample crawls
                // TryAddUrlToSampleCrawlLog applies the per-depth caps.
                if (!_crawlContext.CrawlConfiguration.DoSampleCrawl)
                {
                    return true;
                }

                return TryAddUrlToSampleCrawlLog(page.Source, page.CrawlDepth);
            }

            // A refused child of a page above the sitemap depth is excluded so later links to it
            // skip the checks. Nothing is excluded after maximum depth, or when no parent page is
            // given.
            if (!_maximumDepthReached && crawledPage?.CrawlDepth < PageToCrawl.DefaultSitemapDepth)
            {
                ExcludeFromScheduling(page.Uri, page.UriHash);
            }
            return false;
        }

        private bool ShouldDownloadPageContentWrapper(CrawledPage crawledPage)
        {
            // Passed to the requester as a callback, so the decision maker decides per response
            // whether to download the body.
            return _crawlDecisionMaker.ShouldDownloadPageContent(crawledPage, _crawlContext);
        }

        private bool CanScheduleResource(UriSource source)
        {
            if (_scheduleAllResources)
            {
                return true;
            }

            // Sources not listed here are never scheduled as resources unless every analysis
            // switch is on.
            switch (source)
            {
                case UriSource.ImageTag:
                case UriSource.AMPImageTag:
                case UriSource.StyleSheetImage:
                case UriSource.IconImage:
                case UriSource.PictureTag:
                case UriSource.FaviconImage:
                case UriSource.ImageSrcSet:
                case UriSource.PictureSrcSet:
                case UriSource.ScriptImage:
                    return _crawlContext.CrawlConfiguration.DoImageAnalysis;
                case UriSource.StyleSheet:
                    return _crawlContext.CrawlConfiguration.DoCssAnalysis;
                case UriSource.AMPVideoTag:
                case UriSource.VideoTag:
                    return _crawlContext.CrawlConfiguration.DoVideoAnalysis;
                case UriSource.AMPAudioTag:
                case UriSource.AudioTag:
                    return _crawlContext.CrawlConfiguration.DoAudioAnalysis;
                case UriSource.PluginTag:
                    return _crawlContext.CrawlConfiguration.DoPluginsAnalysis;
                case UriSource.FontLink:
                    return _crawlContext.CrawlConfiguration.DoFontAnalysis;
                case UriSource.IframeOrAjax:
                case UriSource.Iframe:
                    return _crawlContext.CrawlConfiguration.DoIframeAnalysis;
                case UriSource.Javascript:
                case UriSource.Ajax:
                case UriSource.Script:
                    return _crawlContext.CrawlConfiguration.DoJavaScriptAnalysis;
                default:
                    return false;
            }
        }

        private bool TryScheduleParsedUri(CrawledPage crawledPage, ParsedUri parsedUri, bool isResource, out PageToCrawl page)
        {
            // Filter order: scheduling filters, the resource switch, robots.txt, then per-page
            // limits. A URI can be refused at any stage without side effects except the disallowed
            // record below.
            if (!CanUriBeScheduled(parsedUri.Uri, parsedUri.UriHash, parsedUri.Source, parsedUri.UriEntry.IsInternal,
                    parsedUri.UriEntry.IsSubdomain, isResource, out _, crawledPage.Uri))
            {
                page = null;
                return false;
            }

            if (isResource && !CanScheduleResource(parsedUri.Source))
            {
                page = null;
                return false;
            }

            var isDisallowed = false;
            var disallowedRuleUsed = string.Empty;
            if (IsDisallowed(parsedUri.UriEntry, parsedUri.Source, out disallowedRuleUsed))
            {
                isDisallowed = true;
                LogDisallowedUri(parsedUri.Uri);

                // With disallowed crawling off, the URI is not scheduled. It is reported once per
                // hash, and only when both saving rules allow it and the scheduler records it for
                // the first time.
                if (!_crawlContext.CrawlConfiguration.CrawlDisallowedUrls)
                {
                    // Record the disallowed page once, so it is reported only once however
                    // often it is linked.
                    if (RobotsDotTextHelper.ShouldSaveDisallowedUris(_crawlContext.CrawlConfiguration, parsedUri.Source)
                        && _crawlContext.CrawlConfiguration.SaveDisallowedUrls
                        && PageScheduler.TryRecordDisallowedPage(
                            parsedUri.UriHash, parsedUri.UriEntry.IsInternal, parsedUri.Source))
                    {
                        var disallowedPage = CreatePageToCrawl(crawledPage, parsedUri);
                        FirePageCrawlDisallowedEventAsync(disallowedPage, DisallowedMessage, disallowedRuleUsed);
                    }

                    page = null;
                    return false;
                }
            }

            page = CreatePageToCrawl(crawledPage, parsedUri);

            if (!CanSchedulePageToCrawl(page, crawledPage))
            {
                page = null;
                return false;
            }

            // With disallowed crawling on, the page is scheduled but marked with the rule that
            // matched.
            if (isDisallowed)
            {
                page.Disallowed = true;
                page.RobotsTxtRule = disallowedRuleUsed;
            }

            return true;
        }

        private PageToCrawl CreatePageToCrawl(CrawledPage crawledPage, ParsedUri parsedUri)
        {
            var page = ObjectPoolRegistry.PageToCrawlPool.Get();
            page.Initialize(parsedUri.UriEntry);
            page.ParentUri = crawledPage.Uri;
            // Depth trace: with stage depth 0 a child of a depth-2 page gets depth 3; with a
            // nonzero stage depth every child gets that depth.
            page.CrawlDepth = _startCrawlDepth == 0 
                        ? crawledPage.CrawlDepth + 1 
                        : _startCrawlDepth;
            page.Source = parsedUri.Source;
            page.CrawlSource = crawledPage.CrawlSource;
            page.IsNofollow = parsedUri.IsNofollow;
            page.ExpectedLanguage = parsedUri.ExpectedLanguage;
            page.ParentUrl = crawledPage.Url;
            // Time this URL was discovered (parent page just finished).
            page.CrawlStart = DateTime.Now;
            return page;
        }

        private void ScheduleUris(List<PageToCrawl> pages, CrawledPage crawledPage, IList<ParsedUri> uris)
        {
            // The set holds URI hashes and removes duplicates within this list only; duplicates
            // across lists or pages are left to the scheduler.
            var hosts = new HashSet<long>(pages.Count);
            var uriCount = uris.Count;
            for (var i = 0; i < uriCount; i++)
            {
                var uri = uris[i];
                // Internal HTML links are skipped once the scheduler's queue limit is reached,
                // before any other check.
                if (uri.UriEntry.IsInternal && HasMaximumHtmlPagesBeenScheduled(uri.Source))
                {
                    continue;
                }
                if (!hosts.Add(uri.UriHash) || uri.Uri is null || uri.DontCrawl)
                {
                    continue;
                }

                if (!TryScheduleParsedUri(crawledPage, uri, false, out var page))
                {
                    continue;
                }

                pages.Add(page);
            }

            hosts.Clear();
        }

        private void ScheduleResourceUris(List<PageToCrawl> pages, CrawledPage crawledPage, IList<ParsedUri> uris)
        {
            var hosts = new HashSet<long>(uris.Count);
            var uriCount = uris.Count;
            for (var i = 0; i < uriCount; i++)
            {
                var uri = uris[i];
                // Resources have no queue-limit check; otherwise the dedupe and filters match
                // ScheduleUris, with isResource true.
                if (uri.Uri is null || uri.DontCrawl || !hosts.Add(uri.UriHash))
                {
                    continue;
                }

                if (!TryScheduleParsedUri(crawledPage, uri, true, out var page))
                {
                    continue;
                }

                pages.Add(page);
            }

            hosts.Clear();
        }

        private void SchedulePageUris(CrawledPage crawledPage, bool scheduleResources, bool shouldCrawlPageLinks)
        {
            // Browser resources come from the page's loaded requests and are recorded as crawled
            // at once; Bot resources come from the parsed markup and are queued to be fetched.
            if (scheduleResources && _crawlContext.CrawlConfiguration.CrawlerType == CrawlerType.Browser)
            {
                ScheduleChromeResources(crawledPage);
            }

            var pages = new List<PageToCrawl>();

            if (shouldCrawlPageLinks)
            {
                if (_crawlContext.CrawlConfiguration.DoSampleCrawl)
                {
                    // Shuffling before the per-depth caps means a sample crawl keeps a random
                    // subset of links rather than the first ones in the document.
                    ShuffleParsedLinksIfSampleCrawl(crawledPage);
                }

                // Anchors and directive URIs share one list, so all accepted pages go to the
                // scheduler in one batch call.
                ScheduleUris(pages, crawledPage, crawledPage.ParsedUris.AnchorUris);
                ScheduleUris(pages, crawledPage, crawledPage.ParsedUris.DirectiveUris);
            }

            if (scheduleResources && _crawlContext.CrawlConfiguration.CrawlerType == CrawlerType.Bot)
            {
                ScheduleResourceUris(pages, crawledPage, crawledPage.ParsedUris.ResourceUris);
            }

            if (pages.Count > 0)
            {
                PageScheduler.AddAsScheduled(pages);
                pages.Clear();
            }
        }

        private void ScheduleChromeResources(CrawledPage crawledPage)
        {
            ReportChromeResourcesUrisToKeep(crawledPage);
        }

        /// <summary>
        /// Reports the Chrome resource URIs we wish to track.
        /// </summary>
        internal void ReportChromeResourcesUrisToKeep(CrawledPage crawledPage)
        {
            var hosts = new HashSet<long>();

            // Each resource passes dedupe, the scheduling filters, script-image reclassification,
            // the resource switch, depth alignment and robots.txt before it is recorded and
            // published.
            foreach (var resource in crawledPage.Resources)
            {
                if (!hosts.Add(resource.UriHash))
                {
                    continue;
                }

                hosts.Add(resource.UriHash);

                if (CanUriBeScheduled(resource.Uri, resource.UriHash, resource.Source, resource.IsInternal,
                        resource.IsSubDomain, true, out _) == false)
                {
                    continue;
                }

                // Reclassification runs before CanScheduleResource, so a tracking or script image
                // is judged by the ScriptImage rule instead of the ImageTag rule.
                if (resource.Image != null)
                {
                    IsImageScriptInitiated(resource);
                }

                if (CanScheduleResource(resource.Source) == false)
                {
                    continue;
                }

                // For the special parent depths the resource takes the same depth; any other depth
                // leaves the resource's own depth unchanged.
                switch (crawledPage.CrawlDepth)
                {
                    case PageToCrawl.DefaultSitemapDepth:
                        resource.CrawlDepth = PageToCrawl.DefaultSitemapDepth;
                        break;
                    case PageToCrawl.DefaultGoogleAnalyticsDepth:
                        resource.CrawlDepth = PageToCrawl.DefaultGoogleAnalyticsDepth;
                        break;
                    case PageToCrawl.DefaultGoogleSearchConsoleDepth:
                        resource.CrawlDepth = PageToCrawl.DefaultGoogleSearchConsoleDepth;
                        break;
                    case PageToCrawl.DefaultUrlListDepth:
                        resource.CrawlDepth = PageToCrawl.DefaultUrlListDepth;
                        break;
                }

                var isDisallowed = false;
                var disallowedRuleUsed = string.Empty;
                if (IsDisallowed(resource.ChromeRequestEntry.UriEntry, resource.Source, out disallowedRuleUsed))
                {
                    isDisallowed = true;
                    LogDisallowedUri(resource.Uri);

                    // With front-end audits, disallowed resources are still recorded, flagged with
                    // the rule.
                    if (_crawlContext.CrawlConfiguration.DoFrontEndAudit)
                    {
                        resource.Disallowed = true;
                        resource.RobotsTxtRule = disallowedRuleUsed;
                    }
                    else if (_crawlContext.CrawlConfiguration.CrawlDisallowedUrls == false)
                    {
                        // With disallowed crawling off, the resource is not recorded as crawled;
                        // it is at most reported once as disallowed.
                        if (!RobotsDotTextHelper.ShouldSaveDisallowedUris(_crawlContext.CrawlConfiguration, resource.Source)
                            || !_crawlContext.CrawlConfiguration.SaveDisallowedUrls
                            || !PageScheduler.TryRecordDisallowedPage(
                                resource.UriHash, resource.IsInternal, resource.Source))
                        {
                            continue;
                        }

                        FirePageCrawlDisallowedEventAsync(resource, DisallowedMessage, disallowedRuleUsed);
                        continue;
                    }
                }

                if (isDisallowed)
                {
                    resource.Disallowed = true;
                    resource.RobotsTxtRule = disallowedRuleUsed;
                }

                // Reached by allowed resources, front-end audit resources, and disallowed ones
                // when disallowed crawling is on.
                RecordAndPublishResourceResult(resource);
            }

            hosts.Clear();
        }

        private void IsImageScriptInitiated(CrawledPage resource)
        {
            var source = resource.Source;
            // Only plain and AMP image tags are reclassified, either to an external tracking host
            // or when IsScriptImage holds.
            if (source is UriSource.ImageTag or UriSource.AMPImageTag)
            {
                /*
                 * We want to filter out resources served from analytics sources - we can't do this in SetUriSource because
                 * we don't have external host information at that point, but we do have this information here.
                 */
                if (resource.IsInternal == false && _thirdPartyTrackingDecisionMaker.IsBlocked(resource.Uri))
                {
                    resource.Source = UriSource.ScriptImage;
                }
                else if (resource.IsScriptImage())
                {
                    resource.Source = UriSource.ScriptImage;
                }
            }
        }

        private bool IsExternalHostExcluded(Uri uri)
        {
            // Front-end audits follow redirects to every external host.
            if (_crawlContext.CrawlConfiguration.DoFrontEndAudit)
            {
                return false;
            }

            if (_externalHostDecisionMaker.IsExcluded(uri))
            {
                return true;
            }

            if (_thirdPartyTrackingDecisionMaker.IsBlocked(uri))
            {
                return true;
            }

            return false;
        }

        private void ShuffleParsedLinksIfSampleCrawl(CrawledPage crawledPage)
        {
            // The null check means pages without parsed anchors are left alone.
            if (crawledPage.ParsedUris?.AnchorUris == null)
            {
                return;
            }
            IList<ParsedUri> anchorUris = crawledPage.ParsedUris?.AnchorUris;
            int i = anchorUris.Count;
            // Fisher–Yates shuffle in place: each step swaps the last unshuffled slot with a
            // random slot at or before it.
            while (i > 1)
            {
                var r = _shuffleRandom.Next(i);
                i--;
                (anchorUris[i], anchorUris[r]) = (anchorUris[r], anchorUris[i]);
            }
        }

        private bool TryAddUrlToSampleCrawlLog(UriSource uriSource, int crawlDepth)
        {
            // Only the listed sources are capped in sample crawls; all other sources are always
            // admitted.
            switch (uriSource)
            {
                case UriSource.Unknown:
                case UriSource.IframeOrAjax:
                case UriSource.Iframe:
                case UriSource.Anchor:
                case UriSource.Javascript:
                case UriSource.Ajax:
                case UriSource.Script:
                case UriSource.PluginTag:
                case UriSource.CanonicalLinkRendered:
                case UriSource.AlternateLink:
                case UriSource.AMP_HTML_Link:
                case UriSource.AlternateHTTPHeader:
                case UriSource.HreflangLink:
                case UriSource.HreflangHTTPHeader:
                case UriSource.XMLSitemapHreflang:
                case UriSource.SeedList:
                    break;
                default:
                    return true;
            }

            // Capped sources at or beyond the sample depth limit are refused outright.
            if (crawlDepth >= _crawlContext.CrawlConfiguration.SampleCrawlMaximumCrawlDepth)
            {
                return false;
            }

            // Per-depth cap trace with a limit of 2: the first page at a depth adds count 1, the
            // second raises it to 2, and the third sees 2 and is refused.
            if (_sampleCrawlLog.TryGetValue(crawlDepth, out var pages))
            {
                if (pages >= _crawlContext.CrawlConfiguration.SampleCrawlMaximumPagesPerDepth)
                {
                    return false;
                }

                _sampleCrawlLog[crawlDepth] = ++pages;
                return true;
            }

            _sampleCrawlLog.TryAdd(crawlDepth, 1);
            return true;
        }
    }
}
