/*
 * Runs a single-page analysis of one URL: it fetches the page with either a headless browser or a
 * plain HTTP requester, analyzes it, and collects the analyzed resource, hints, score, resources,
 * links and captures into a UrlSpotCheckerResults. The per-check state lives in instance fields.
 * ClearCheckState resets them at the start of each Check, and every Check then fetches a licensed
 * configuration before crawling. When a check finishes, KeepContextForFollowUps stores the
 * configuration, credential scope and response-vs-render diff in the shared UrlSpotCheckContexts
 * cache under a check id. Follow-up calls (status checks, diff views, server security, page speed,
 * mobile-friendly test) look that context up by the id. The credential scope decides whether
 * CookieJar cookies go out with a status request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;

using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Http;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Robots;
using Dalrotix.Core.Security;
using Dalrotix.Core.Seo;
using Dalrotix.Core.Statics;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.Uris;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.HtmlParser;
using Dalrotix.HtmlParser.Abstractions.Text;
using Dalrotix.Json;
using Dalrotix.License.Abstractions;
using Dalrotix.License.Abstractions.Licenses;
using Dalrotix.License.Abstractions.Subscription;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;

using UriParser = Dalrotix.Core.Uris.UriParser;
using UserAgentHelper = Dalrotix.Core.UserAgents.UserAgentHelper;
using WebsiteAuditCrawlSettings = Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawlSettings;

namespace Dalrotix.Core.UrlChecker
{
    /// <summary>
    /// Calls on one instance share the per-check fields below without synchronization. Check
    /// replaces the results object at its start, so the object returned by an earlier check is not
    /// refilled by a later one.
    /// </summary>
    public class UrlSpotChecker
    {
        /// <summary>
        /// The shape of the request a status check sends. The public constructor binds
        /// SendStatusRequest, and the internal constructor accepts any function of this shape, so
        /// HttpStatusCheck's caching and cookie logic can run without a real HTTP call.
        /// </summary>
        internal delegate HttpRequestHttpWebResponseWrapper StatusRequest(Uri uri, IWebRequesterConfig config, CookieCollection cookies, CrawlCredentialScope credentialScope);

        /// <summary>
        /// Enriched in the constructor with this type as the log context, so every entry written
        /// here carries it.
        /// </summary>
        private readonly Serilog.ILogger _logger;
        /// <summary>
        /// Source of the licensed auditor configuration. It is requested from Check,
        /// HttpStatusCheck and CheckServerSecurity whenever _configuration is null.
        /// </summary>
        private readonly ILicenseClient _licenseClient;
        /// <summary>
        /// Application settings: they supply the non-descriptive anchor text lists to the link
        /// parser and are handed to the resource analyzer.
        /// </summary>
        private readonly Dalrotix.Configuration.Settings _settings;
        /// <summary>
        /// Wrapped into every LicensedConfigurationRequest this class builds.
        /// </summary>
        private readonly SubscriptionLicense _subscriptionLicense;

        // per-check state, cleared at the start of each check
        private IWebsiteAuditorConfiguration _configuration;
        /// <summary>
        /// The page the browser request produced. GetLinks reads its links, GetResources reads its
        /// images, and BuildDiff reads its response and rendered documents.
        /// </summary>
        private CrawledPage _chromeCrawledPage;
        /// <summary>
        /// The analyzed resource of the browser page. Its Resources list is what GetResources
        /// merges with the lazy-loaded images; a null falls back to an empty list.
        /// </summary>
        private UrlResource _chromeUrlResource;
        /// <summary>
        /// The robots.txt policy found for the checked domain. While it is null, GetResources marks
        /// no resource as disallowed, because the lookup lambda returns false before asking it.
        /// </summary>
        private IRobotsDotText _robotsDotText;
        /// <summary>
        /// The user agent that robots.txt rules are matched against in GetResources. It is reset to
        /// an empty string rather than null.
        /// </summary>
        private string _robotsUserAgent = "";
        /// <summary>
        /// Stays null when BuildDiff is skipped or throws. That null is what
        /// KeepContextForFollowUps stores, and the diff views then return their error markup.
        /// </summary>
        private ResponseVsRenderAnalyzer _diff;

        /// <summary>
        /// Filled step by step during a check and returned by every Check variant. The early error
        /// returns hand back this same object with only Error set.
        /// </summary>
        private UrlSpotCheckerResults _checkerResults;
        /// <summary>
        /// Fixed at construction. HttpStatusCheck calls it for both the context-backed and the bare
        /// status checks.
        /// </summary>
        private readonly StatusRequest _sendStatusRequest;

        /// <summary>
        /// The language runs this once, before the first instance or static member of the type is
        /// used, so the hints client is initialized before any check or diff lookup.
        /// </summary>
        static UrlSpotChecker()
        {
            HintsClient.Init();
        }

        /// <summary>
        /// Uses the real HTTP request as the status-request function.
        /// </summary>
        public UrlSpotChecker(Serilog.ILogger logger, ILicenseClient licenseClient, Dalrotix.Configuration.Settings settings, SubscriptionLicense subscriptionLicense) : this(logger, licenseClient, settings, subscriptionLicense, SendStatusRequest)
        {
        }

        /// <summary>
        /// Takes the status-request function as a parameter so another implementation can be put in
        /// its place. All other dependencies are stored as given.
        /// </summary>
        internal UrlSpotChecker(Serilog.ILogger logger, ILicenseClient licenseClient, Dalrotix.Configuration.Settings settings, SubscriptionLicense subscriptionLicense, StatusRequest sendStatusRequest)
        {
            _logger = logger.ForContext(GetType());
            _licenseClient = licenseClient;
            _settings = settings;
            _subscriptionLicense = subscriptionLicense;
            _sendStatusRequest = sendStatusRequest;

            // Starts with an empty results object, so the result-building methods have something
            // to fill even before ClearCheckState runs.
            _checkerResults = new UrlSpotCheckerResults();
        }

        /// <summary>
        /// The cookies passed in are sent with the request.
        /// </summary>
        private static HttpRequestHttpWebResponseWrapper SendStatusRequest(Uri uri, IWebRequesterConfig config, CookieCollection cookies, CrawlCredentialScope credentialScope)
            => HttpRequester.GetString(uri, config, null, cookies, credentialScope: credentialScope);

        /// <summary>
        /// Resolves the cookie scope a status check of <paramref name="uri"/> sends credentials within,
        /// given the scope recorded for the check it feeds. A scope without a start host resolves the
        /// scope for <paramref name="uri"/> itself.
        /// </summary>
        internal static CrawlCredentialScope StatusCheckScope(CrawlCredentialScope checkedPageScope, Uri uri)
            => checkedPageScope.StartHost == null ? CrawlCredentialScope.ForHost(uri) : checkedPageScope;

        /// <summary>
        /// Resolves the cookie scope a status check of <paramref name="uri"/> sends within, given the
        /// check it runs under; null when that check is unknown or has expired.
        /// </summary>
        internal static CrawlCredentialScope StatusCheckScope(string checkId, Uri uri)
            => StatusCheckScope(checkId, UrlSpotCheckContexts.Shared.Find(checkId), uri);

        /// <summary>
        /// Resolves the credential scope from a context that has already been looked up. Traced
        /// cases: a found context gives its recorded scope, or the scope for the URL's own host
        /// when that scope has no start host. A null checkId with no context gives ForHost(uri). A
        /// non-null checkId with no context gives null, which HttpStatusCheck treats as a refusal.
        /// </summary>
        private static CrawlCredentialScope StatusCheckScope(string checkId, UrlSpotCheckContext check, Uri uri)
        {
            if (check != null)
                return StatusCheckScope(check.CredentialScope, uri);

            // no check context: a bare status check resolves the scope from the URL,
            // while an unknown or expired check is refused
            return checkId == null ? CrawlCredentialScope.ForHost(uri) : null;
        }

        /// <summary>
        /// True when <paramref name="checkId"/> names a check that is no longer known - it expired from
        /// the context cache or was never started. Null means no check feeds the request.
        /// </summary>
        public static bool IsUnknownCheck(string checkId)
            => checkId != null && UrlSpotCheckContexts.Shared.Find(checkId) == null;

        /// <summary>
        /// Runs first in Check, so a license failure or a crawl exception never returns data left
        /// over from the previous check. Nulling _configuration means each Check requests a new
        /// licensed configuration.
        /// </summary>
        private void ClearCheckState()
        {
            _configuration = null;
            _chromeCrawledPage = null;
            _chromeUrlResource = null;
            _robotsDotText = null;
            _robotsUserAgent = "";
            _diff = null;
            _checkerResults = new UrlSpotCheckerResults();
        }

        /// <summary>
        /// Captures a completed Chrome check - its rendered page, robots.txt policy and user agent -
        /// so the resources and links can be built from it.
        /// </summary>
        internal void RecordCheckedPage(IRobotsDotText robotsDotText, string robotsUserAgent, CrawledPage chromeCrawledPage, UrlResource chromeUrlResource)
        {
            // GetResources, GetLinks and BuildDiff read only these fields, so they must be set
            // before any of those calls.
            _robotsDotText = robotsDotText;
            _robotsUserAgent = robotsUserAgent;
            _chromeCrawledPage = chromeCrawledPage;
            _chromeUrlResource = chromeUrlResource;
        }

        /// <summary>
        /// Finishes a browser check in a fixed order. The page is recorded first, because
        /// BuildDiff, GetResources and GetLinks read the recorded fields, and only then are the
        /// diff, resources and links filled into the shared results object.
        /// </summary>
        internal UrlSpotCheckerResults CompleteChromeCheck(IRobotsDotText robotsDotText, string robotsUserAgent, CrawledPage chromeCrawledPage, UrlResource chromeUrlResource, bool buildDiff = true)
        {
            RecordCheckedPage(robotsDotText, robotsUserAgent, chromeCrawledPage, chromeUrlResource);

            // With buildDiff false, _diff keeps the null set by ClearCheckState. The stored
            // context then has no diff, and the diff views fall back to their error markup.
            if (buildDiff)
                BuildDiff();

            _checkerResults.Resources = GetResources();
            _checkerResults.Links = GetLinks();

            return _checkerResults;
        }

        /// <summary>
        /// Registers a follow-up context and puts its id on the results. Without a configuration
        /// nothing is registered and CheckId keeps its default, so follow-up calls have no id to
        /// pass: HttpStatusCheck then does a bare check, and the page-speed calls return null.
        /// </summary>
        internal UrlSpotCheckerResults KeepContextForFollowUps(IWebsiteAuditorConfiguration configuration, CrawlCredentialScope credentialScope)
        {
            // the context holds the configuration, credential scope and diff for follow-up requests
            if(configuration != null)
                _checkerResults.CheckId = UrlSpotCheckContexts.Shared.Add(new UrlSpotCheckContext(configuration, credentialScope, _diff));

            return _checkerResults;
        }

        private static void RestartChromeWithHeadfull()
        {
        }

        /// <summary>
        /// The public entry point always builds the response-vs-render diff. Only FetchSchemaHtml
        /// skips it.
        /// </summary>
        public UrlSpotCheckerResults Check(Uri uri, WebsiteAuditCrawlSettings settings)
            => Check(uri, settings, buildDiff: true);

        /// <summary>
        /// Every public check variant funnels through here. It fills and returns a results object
        /// made fresh for this check.
        /// </summary>
        private UrlSpotCheckerResults Check(Uri uri, WebsiteAuditCrawlSettings settings, bool buildDiff)
        {
            // Clears the state first, so the license request below always runs and this check's
            // results start empty.
            ClearCheckState();

            // The domain form of the URI becomes the URL in the settings, the license request and
            // the configuration. The browser and HTML requests further down still receive the
            // original uri.
            var uriDomain = uri.ToDomainUri();
            var url = uriDomain.ToString();

            // The caller's settings object is changed in place. The flags below overwrite whatever
            // the caller passed, so the caller's object carries this check's values afterwards.
            settings.Url = url;

            // These analysis switches are fixed for a spot check. Only the screenshot choice below
            // depends on the caller, through AutoSelectScreenShot.
            settings.DoLinkAnalysis = true;
            settings.DoResourceAnalysis = true;

            settings.DoAmpAnalysis = false;
            settings.DoFrontend = true;
            settings.DoTechnologies = true;
            settings.DoAccessibility = false;
            settings.DoSitemapAnalysis = false;
            settings.DoExternalUrls = true;
            settings.DoCodeCoverageAnalysis = true;
            settings.DoJavaScriptCoverageAnalysis = true;
            settings.DoCssCoverageAnalysis = true;
            settings.DoReadability = true;
            settings.DoScreenShots = true;
            settings.KeepJavaScriptQueryStringParams = true;
            settings.KeepStyleSheetQueryStringParams = true;
            settings.DoSchema = true;
            settings.IsMobile = true;
            settings.SpellChecker = false;

            // With auto-select, only one capture is switched on: a mobile user agent sets
            // DoMobileScreenShot, any other sets DoDesktopScreenShot. The other flag keeps its
            // incoming value and is not forced off. Without auto-select, both captures are
            // enabled.
            if (settings.AutoSelectScreenShot)
            {
                if (UserAgentHelper.IsMobile(settings.UserAgentString))
                    settings.DoMobileScreenShot = true;
                else
                    settings.DoDesktopScreenShot = true;
            }
            else
            {
                settings.DoDesktopScreenShot = true;
                settings.DoMobileScreenShot = true;
            }

            settings.DoInternationalAnalysis = true;

            // Builds a crawl record for this single page with fixed ids. The analyzers and the
            // hint builder take their settings and the parsed script and stylesheet stores from
            // it.
            var websiteAuditCrawl = new WebsiteAuditCrawl
            {
                Id = 1,
                Url = url,
                JobId = 1,
                AuditType = WebsiteAuditType.Standard,
                Settings = settings
            };

            // The version of the assembly holding IAssemblyMarker is copied onto the crawl, so it
            // goes out with the license request.
            var assemblyVersion = System.Reflection.Assembly.GetAssembly(typeof(IAssemblyMarker)).GetName().Version;
            websiteAuditCrawl.VersionMajor = assemblyVersion.Major;
            websiteAuditCrawl.VersionMinor = assemblyVersion.Minor;
            websiteAuditCrawl.VersionBuild = assemblyVersion.Build;

            // Runs before the settings are serialized into the license request, so whatever it
            // sets is part of that request.
            websiteAuditCrawl.Settings.SetBotUserAgent();

            // ClearCheckState has just nulled the configuration, so in Check this branch always
            // runs.
            if (_configuration == null)
            {
                try
                {
                    var request = new LicensedConfigurationRequest(_subscriptionLicense)
                    {
                        Url = websiteAuditCrawl.Url,
                        Settings = JsonHelper.Serialize(websiteAuditCrawl.Settings),
                        PreAudit = JsonHelper.Serialize(websiteAuditCrawl.PreAuditResults),
                        VersionMajor = websiteAuditCrawl.VersionMajor,
                        VersionMinor = websiteAuditCrawl.VersionMinor,
                        VersionBuild = websiteAuditCrawl.VersionBuild,
                    };

                    // Any exception from the license call or from Init lands in the catch. That
                    // returns before the try/finally further down, so no follow-up context and no
                    // CheckId are created.
                    _configuration = _licenseClient.GetWebsiteAuditorConfiguration<WebsiteAuditorConfiguration>(request);
                    _configuration.Init(websiteAuditCrawl.Url);
                }
                catch (Exception ex)
                {
                    // Only the exception message reaches the caller, through Error. The full
                    // exception goes to the log.
                    _logger.Error(ex, "SPA license failed for {Url}", url);
                    _checkerResults.Error = ex.Message;
                    return _checkerResults;
                }
            }

            // Covers a license call that returns null without throwing. The caller gets a fixed
            // message instead.
            if (_configuration == null)
            {
                _logger.Error("SPA - configuration is null for {Url}", url);
                _checkerResults.Error = "License server failed to return a valid response. Please try again.";
                return _checkerResults;
            }

            // Fresh stores for this crawl. The analyzers fill them, and AddCrawlPageData later
            // publishes their values with computed sizes.
            websiteAuditCrawl.ParsedScripts = new ConcurrentDictionary<long, ParsedScript>();
            websiteAuditCrawl.ParsedStyleSheets = new ConcurrentDictionary<long, ParsedStyleSheet>();

            // this is not unique to the crawler, as we want to check the custom UA, if set, else just use the normal one
            _configuration.UserAgentString = string.Equals(settings.UserAgentString, "Custom", StringComparison.Ordinal) ? settings.CustomUserAgent : settings.UserAgentString;

            // These overrides are applied on top of the licensed configuration. Most copy the
            // flags forced into settings above, so the browser and analyzers follow the spot-check
            // choices.
            _configuration.CollectHttpResponseDataWhenExceptionThrown = true;
            _configuration.DoSeoAudit = true;
            _configuration.ChromeSettings.CheckConsoleMessages = true;
            _configuration.DoTechnologiesAudit = settings.DoTechnologies;
            _configuration.ChromeSettings.DoScreenCapture = settings.DoScreenShots;
            _configuration.DoStructuredData = settings.DoSchema;
            _configuration.DoFrontEndAudit = settings.DoFrontend;
            _configuration.ChromeSettings.DoDesktopScreenCapture = settings.DoDesktopScreenShot;
            _configuration.ChromeSettings.DoMobileScreenCapture = settings.DoMobileScreenShot;
            // The browser loads page resources when any one of four things holds: resource
            // analysis, forms authentication, the front-end audit, or screen capture. After the
            // overrides above, both the front-end audit and screen capture are on, so this is true
            // in Check.
            _configuration.ChromeSettings.LoadBrowserResources = (_configuration as IHyperLinkParserConfiguration).ResourceAnalysis || _configuration.IsFormsAuthenticationEnabled || _configuration.DoFrontEndAudit || _configuration.ChromeSettings.DoScreenCapture;
            _configuration.EnableCookies = settings.RequiresCookies;
            _configuration.ChromeSettings.EnableSessionIsolation = settings.EnableSessionIsolation;

            SignedInSessionIsolation.Apply(settings, _configuration, null);

            _configuration.ChromeSettings.EnableShadowDom = settings.EnableShadowDom;
            _configuration.ChromeSettings.EnableIframes = settings.EnableFlattenIframes;
            _configuration.ChromeSettings.EnableServiceWorkers = settings.EnableServiceWorkers;
            _configuration.ChromeSettings.WaitUntilNavigation = settings.WaitUntilNavigation;
            _configuration.ChromeSettings.LoadTimeout = settings.ChromeLoadTimeout;
            _configuration.ChromeSettings.HtmlRenderWaitMs = settings.HtmlRenderWaitMs;

            // The same 120-second limit is written to the crawl settings and to the configuration
            // the requesters read.
            websiteAuditCrawl.Settings.HttpResponseTimeout = 120;
            _configuration.HttpRequestTimeoutInSeconds = 120;

            _configuration.CheckingUrlData = true;
            // Robots directives are not honoured for the fetch itself. Disallowed URLs are
            // reported per resource afterwards through the robots.txt lookup in GetResources.
            _configuration.RespectRobotsDirectives = false;

            _configuration.ChromeSettings.RenderTimeout = settings.JavaScriptRenderingTimeout;
            _configuration.InfiniteScroll = false;

            _configuration.KeepJavaScriptQueryStringParams = true;
            _configuration.KeepStyleSheetQueryStringParams = true;

            // Init runs again now that the overrides are in place. The thread count and coverage
            // flags set after it are not part of this call.
            _configuration.Init(url);

            // One thread: a spot check crawls a single page.
            _configuration.MaxConcurrentThreadCount = 1;

            _configuration.DoCodeCoverageAudit = true;
            _configuration.DoJavaScriptCoverageAudit = true;
            _configuration.DoCssCoverageAudit = true;

            var extractor = new WebContentExtractor(_logger, true);

            // One four-minute budget is shared by the requester and the resource analyzer. The
            // using declaration disposes the source when Check returns.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(4));

            // Declared outside the try so the finally can clear the cache and store the scope. If
            // building the UriCache throws, the scope stays None and the stored context carries
            // None.
            UriCache uriCache = null;
            var credentialScope = CrawlCredentialScope.None; // the cookie security scope this check's responses were cached under

            try
            {
                // Only the browser path uses this decision maker.
                var externalHostDecisionMaker = new ExternalHostDecisionMaker(null);
                var robotsDotTextFinder = new RobotsDotTextFinder(null);
                // robots.txt is looked up for the domain URI. The result drives the scheduler and,
                // on the browser path, the Disallowed flags of the resources.
                var robotsDotText = robotsDotTextFinder.Find(uriDomain, _configuration);
                var subdomainDecisionMaker = new SubdomainDecisionMaker(_logger, _configuration, null);

                // The cache is rooted at the configuration's root URI and domain, and it keeps URL
                // fragments. Every link and resource the parsers see is resolved through it.
                uriCache = new UriCache(new UriCacheOptions { UrlRewriter = new UrlRewriter(_configuration), RootUri = _configuration.Uri.ToRootUri(), DomainUrl = _configuration.DomainUrl, DomainTld = _configuration.Tld, IncludeFragment = true, SubdomainDecisionMaker = subdomainDecisionMaker }, _logger);
                // Captured right away so the finally below stores the scope even when a later step
                // throws.
                credentialScope = uriCache.CredentialScope;

                // Page resource links are left out of the link parser's output. Resources come
                // from the analyzed UrlResource instead.
                var parserOptions = new HtmlLinkParserOptions(uriCache) { IncludePageResourceLinks = false };

                parserOptions.AddDescriptiveAnchorText(_settings.NonDescriptiveAnchorText, _settings.CustomNonDescriptiveText);

                parserOptions.Logger = _logger;
                parserOptions.MaxLinksToProcess = _configuration.MaxLinksToProcess;

                var parser = new HtmlLinkParser(parserOptions);
                // The URI parser pairs the link parser with the viewport-aware configuration from
                // ParserConfiguration.
                var uriParser = new UriParser(ParserConfiguration(_configuration), parser, uriCache, _logger);

                // The scheduler is disposed when the try block ends, before the finally runs.
                using var scheduler = new SchedulerRobotsDotText(_logger, new SchedulerRobotsDotTextOptions
                {
                    RootUri = uri,
                    UriCache = uriCache,
                    RobotsDotText = robotsDotText,
                    WebsiteAuditorConfiguration = _configuration
                });

                // The analyzer runs in client mode and shares this check's cancellation token, URI
                // cache and crawl record.
                var urlResourceAnalyzer = new UrlResourceAnalyzer(isServer: false, _settings, null, websiteAuditCrawl, _configuration, scheduler, parser, uriCache, cancellation.Token, _logger, null, null, null, null);

                // The Bot path fetches raw HTML only and never calls CompleteChromeCheck, so the
                // results have no Resources, no Links and no diff.
                if (settings.CrawlerType == CrawlerType.Bot)
                {
                    var crawledPage = BuildHtmlResults(uriCache, _configuration, uri, extractor, cancellation, websiteAuditCrawl);
                    AddCrawlPageData(uriParser, _configuration, crawledPage, urlResourceAnalyzer, websiteAuditCrawl);
                }
                else
                {
                    // The browser path renders the page, analyzes it, and then completes the check
                    // with the robots.txt data and the diff.
                    var crawledPage = BuildChromeResults(uriCache, _configuration, uri, extractor, cancellation, websiteAuditCrawl, externalHostDecisionMaker);

                    var chromeUrlResource = AddCrawlPageData(uriParser, _configuration, crawledPage, urlResourceAnalyzer, websiteAuditCrawl);

                    // Resources are later checked against the configuration's robots.txt user
                    // agent, not against the user agent used to fetch the page.
                    CompleteChromeCheck(robotsDotText, _configuration.RobotsDotTextUserAgentString, crawledPage, chromeUrlResource, buildDiff);
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged. Error is not set here, so the caller gets whatever
                // was filled before the failure, plus any message set by the request helpers.
                _logger.Error(ex, "SPA Error for {Url}", uri.AbsoluteUri);
            }
            finally
            {
                // Runs whether the crawl succeeded or not. Because the license checks above
                // passed, _configuration is non-null here, so every Check that reaches the crawl
                // stage leaves a follow-up context and a CheckId.
                uriCache?.Clear();
                KeepContextForFollowUps(_configuration, credentialScope);
            }

            return _checkerResults;
        }

        /// <summary>
        /// Shared link-parsing options: every include switch is on, the nofollow following comes
        /// from the configuration, and the viewport follows the configuration's mobile flag.
        /// </summary>
        internal static UriParserConfiguration ParserConfiguration(IWebsiteAuditorConfiguration configuration)
            => new UriParserConfiguration
            {
                IncludeAlternate = true,
                IncludeResources = true,
                IncludeAmp = true,
                IncludeCanonicals = true,
                IncludeHreflang = true,
                IncludeLazyLoadImages = true,
                IncludePagination = true,
                FollowExternalNofollowLinks = configuration.FollowExternalNofollowLinks,
                FollowInternalNofollowLinks = configuration.FollowInternalNofollowLinks
            }.UseAuditViewport(configuration.IsMobile);

        /// <summary>
        /// Builds the response-versus-rendered comparison for the browser page. Without HTML, an
        /// empty analyzer is stored instead of null, so the diff views find a Diff and go on to the
        /// UI builder.
        /// </summary>
        private void BuildDiff()
        {
            // this is by design... we just swallow the error so that we can still
            // show a chrome report, but not a version of the Rendering differences
            try
            {
                ResponseVsRenderAnalyzer diff;

                if (_chromeCrawledPage?.Data?.HasHtml == true)
                {
                    // Both documents pass through the same stripping and conversion, so they are
                    // compared on the same terms.
                    var doc1 = _chromeCrawledPage.Data.HtmlDocument.RenderedDocument.Document.Source.StripInternalAttributes().ToQueryableFullHtmlDocument();
                    var doc2 = _chromeCrawledPage.Data.HtmlDocument.ResponseDocument.Document.Source.StripInternalAttributes().ToQueryableFullHtmlDocument();

                    diff = new ResponseVsRenderAnalyzer();
                    // The response document is passed before the rendered one.
                    diff.Analyze(_configuration, _chromeCrawledPage.Uri, doc2, doc1);
                }
                else
                {
                    diff = new ResponseVsRenderAnalyzer();
                }

                // Assigned only after Analyze returns, so an exception anywhere above leaves _diff
                // null.
                _diff = diff;
            }
            catch (Exception)
            {
                // we don't need to log this... it's by design
            }
        }

        /// <summary>
        /// Looks up the check's context and renders its diff tabs. An unknown or expired check, a
        /// context without a diff, and any exception from the builder all end in the same error
        /// markup.
        /// </summary>
        public static string GetDiffTabs(string checkId)
        {
            try
            {
                var diffs = UrlSpotCheckContexts.Shared.Find(checkId)?.Diff;
                if (diffs != null)
                    return ResponseVsRenderUiBuilder.GetDiffTabs(diffs);
            }
            catch (Exception)
            {
                // we don't need to log this... it's by design
            }

            return "<div class=\"ui error message\">HTML Diff failed</div>";
        }

        /// <summary>
        /// Same lookup-and-fallback pattern as GetDiffTabs, rendering the DOM-level diff.
        /// </summary>
        public static string GetDomDiff(string checkId)
        {
            try
            {
                var diffs = UrlSpotCheckContexts.Shared.Find(checkId)?.Diff;
                if (diffs != null)
                {
                    return ResponseVsRenderUiBuilder.GetDomDiff(diffs);
                }
            }
            catch (Exception)
            {
                // we don't need to log this... it's by design
            }

            return "<div class=\"ui error message\">HTML Diff failed</div>";
        }

        /// <summary>
        /// Same pattern again, rendering the rendered-HTML diff with the HTML error markup as
        /// fallback.
        /// </summary>
        public static string GetRenderedHtmlDiff(string checkId)
        {
            try
            {
                var diffs = UrlSpotCheckContexts.Shared.Find(checkId)?.Diff;
                if (diffs != null)
                {
                    return ResponseVsRenderUiBuilder.GetRenderedHtmlDiff(diffs);
                }
            }
            catch (Exception)
            {
                // we don't need to log this... it's by design
            }

            return "<div class=\"ui error message\">HTML Diff failed</div>";
        }

        /// <summary>
        /// Same pattern, rendering the text diff. Its fallback markup names the text diff.
        /// </summary>
        public static string GetRenderedTextDiff(string checkId)
        {
            try
            {
                var diffs = UrlSpotCheckContexts.Shared.Find(checkId)?.Diff;
                if (diffs != null)
                {
                    return ResponseVsRenderUiBuilder.GetRenderedTextDiff(diffs);
                }
            }
            catch (Exception)
            {
                // we don't need to log this... it's by design
            }

            return "<div class=\"ui error message\">Text Diff failed</div>";
        }

        /// <summary>
        /// Same pattern, rendering the content diff. Its fallback markup names the content diff.
        /// </summary>
        public static string GetRenderedContentDiff(string checkId)
        {
            try
            {
                var diffs = UrlSpotCheckContexts.Shared.Find(checkId)?.Diff;
                if (diffs != null)
                {
                    return ResponseVsRenderUiBuilder.GetRenderedContentDiff(diffs);
                }
            }
            catch (Exception)
            {
                // we don't need to log this... it's by design
            }

            return "<div class=\"ui error message\">Content Diff failed</div>";
        }

        /// <summary>
        /// A browser check without the diff. The stored context carries a null Diff, so the diff
        /// views return error markup for this check id.
        /// </summary>
        public UrlSpotCheckerResults FetchSchemaHtml(Uri uri, WebsiteAuditCrawlSettings settings)
        {
            settings.CrawlerType = CrawlerType.Browser;
            return Check(uri, settings, buildDiff: false);
        }

        /// <summary>
        /// A browser check with auto-selected capture, so only the screenshot matching the user
        /// agent is switched on.
        /// </summary>
        public UrlSpotCheckerResults FetchAndRender(Uri uri, WebsiteAuditCrawlSettings settings)
        {
            settings.CrawlerType = CrawlerType.Browser; // force this, as it's the first call
            settings.AutoSelectScreenShot = true;
            return Check(uri, settings);
        }

        /// <summary>
        /// A browser check that keeps the caller's AutoSelectScreenShot choice.
        /// </summary>
        public UrlSpotCheckerResults CheckChromeCrawler(Uri uri, WebsiteAuditCrawlSettings settings)
        {
            settings.CrawlerType = CrawlerType.Browser; // force this, as it's the first call
            return Check(uri, settings);
        }

        /// <summary>
        /// An HTML-only check. Resources, links and the diff stay empty, as traced in Check.
        /// </summary>
        public UrlSpotCheckerResults CheckHtmlCrawler(Uri uri, WebsiteAuditCrawlSettings settings)
        {
            settings.CrawlerType = CrawlerType.Bot; // force this, as it's the second call
            return Check(uri, settings);
        }

        /// <summary>
        /// Returns the status and headers for one URL. Under a known check, the response is served
        /// from that check's per-URL cache, or requested with the context's configuration and then
        /// cached. With no check id, it makes a bare request with a licensed configuration. With an
        /// unknown check id, it is refused with null.
        /// </summary>
        public HttpRequestHttpWebResponseWrapper HttpStatusCheck(Uri uri, WebsiteAuditCrawlSettings settings, string checkId = null)
        {
            // a malformed link reaches here as a null uri: there is no response to give
            if (uri == null)
                return null;

            var url = uri.ToString();
            // Looked up once and passed to StatusCheckScope, so the refusal decision and the
            // cached-response branch below see the same context.
            var context = UrlSpotCheckContexts.Shared.Find(checkId);

            // cookies are sent only when this resolves to the scope the check cached its responses within;
            // a status check for an unknown or expired check is refused
            var credentialScope = StatusCheckScope(checkId, context, uri);
            // Null only when a check id was given but no context was found. A null check id
            // resolves to the URL's own host instead.
            if (credentialScope == null)
            {
                _logger.Warning("URL check {CheckId} has expired or does not exist; status check of {Url} refused", checkId, url);
                return null;
            }

            WebsiteAuditCrawl websiteAuditCrawl;

            if (context != null)
            {
                // Keyed by the URI's string form, so a repeated status check of the same URL under
                // one check returns the first response without a request.
                if (context.Responses.TryGetValue(url, out HttpRequestHttpWebResponseWrapper response))
                    return response;

                // The request uses the context's configuration wrapped for status checks, and
                // sends cookies only when the URL is inside the credential scope.
                response = _sendStatusRequest(uri, new StatusCheckRequestConfig(context.Configuration), StatusCheckCookies(uri, credentialScope), credentialScope);
                if (response != null)
                {
                    // content and bytes are discarded because headers and status is all we need
                    response.Content = null;
                    response.Bytes = null;

                    // TryAdd keeps the first entry if another call cached this URL meanwhile. This
                    // call still returns its own response.
                    context.Responses.TryAdd(url, response);
                }

                return response;
            }

            // no context: a bare status check - do a standard request
            settings.Url = url;

            // The same forced flags as Check, except that both screenshots are on and the timeout
            // is 60 seconds.
            settings.DoLinkAnalysis = true;
            settings.DoResourceAnalysis = true;

            settings.DoAmpAnalysis = false;
            settings.DoFrontend = true;
            settings.DoTechnologies = true;
            settings.DoAccessibility = false;
            settings.DoSitemapAnalysis = false;
            settings.DoExternalUrls = true;
            settings.DoCodeCoverageAnalysis = true;
            settings.DoJavaScriptCoverageAnalysis = true;
            settings.DoCssCoverageAnalysis = true;
            settings.DoReadability = true;
            settings.DoScreenShots = true;
            settings.DoDesktopScreenShot = true;
            settings.DoMobileScreenShot = true;
            settings.DoInternationalAnalysis = true;
            settings.HttpResponseTimeout = 60;

            // Unlike Check, no version numbers are copied onto this crawl record before it is
            // serialized into the license request.
            websiteAuditCrawl = new WebsiteAuditCrawl
            {
                Id = 1,
                Url = url,
                JobId = 1,
                AuditType = WebsiteAuditType.Standard,
                Settings = settings
            };

            // Not cleared here: a configuration left by an earlier call on this instance is
            // reused, and the lines below change it.
            if (_configuration == null)
            {
                try
                {
                    var request = new LicensedConfigurationRequest(_subscriptionLicense)
                    {
                        Url = websiteAuditCrawl.Url,
                        Settings = JsonHelper.Serialize(websiteAuditCrawl.Settings),
                        PreAudit = JsonHelper.Serialize(websiteAuditCrawl.PreAuditResults),
                        VersionMajor = websiteAuditCrawl.VersionMajor,
                        VersionMinor = websiteAuditCrawl.VersionMinor,
                        VersionBuild = websiteAuditCrawl.VersionBuild,
                    };

                    _configuration = _licenseClient.GetWebsiteAuditorConfiguration<WebsiteAuditorConfiguration>(request);
                    _configuration.Init(websiteAuditCrawl.Url);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "SPA license failed for {Url}", url);
                    return null;
                }
            }

            // license request might fail, returning null
            if (_configuration == null)
            {
                _logger.Error("SPA - configuration is null for {Url}", url);
                return null;
            }

            websiteAuditCrawl.ParsedScripts = new ConcurrentDictionary<long, ParsedScript>();
            websiteAuditCrawl.ParsedStyleSheets = new ConcurrentDictionary<long, ParsedStyleSheet>();

            // The user agent of the configuration goes through UserAgentFixer.FixUserAgent before
            // the request.
            _configuration.UserAgentString = UserAgentFixer.FixUserAgent(_configuration.UserAgentString);
            _configuration.DoTechnologiesAudit = settings.DoTechnologies;
            _configuration.ChromeSettings.DoScreenCapture = settings.DoScreenShots;
            _configuration.ChromeSettings.DoDesktopScreenCapture = settings.DoDesktopScreenShot;
            _configuration.ChromeSettings.DoMobileScreenCapture = settings.DoMobileScreenShot;
            _configuration.ChromeSettings.LoadBrowserResources = (_configuration as IHyperLinkParserConfiguration).ResourceAnalysis || _configuration.IsFormsAuthenticationEnabled || _configuration.DoFrontEndAudit || _configuration.ChromeSettings.DoScreenCapture;
            // A 60-second limit for this request, in place of the 120 used by Check.
            _configuration.HttpRequestTimeoutInSeconds = 60;

            _configuration.CheckingUrlData = true;

            _configuration.KeepJavaScriptQueryStringParams = true;
            _configuration.KeepStyleSheetQueryStringParams = true;

            // Init runs with the status URL, after the overrides above.
            _configuration.Init(url);

            // need a bigger time out than usual
            // big sites with large bodies of text (e.g. NY Times returns in about 25 secs)
            // try to make this 60s, so that the request will still work for bigger sites on a mobile connection
            return _sendStatusRequest(uri, _configuration, StatusCheckCookies(uri, credentialScope), credentialScope);
        }

        /// <summary>
        /// Copies cookies from CookieJar only for a URL inside the scope. For example, a link to
        /// another host outside the check's scope goes out without cookies.
        /// </summary>
        private static CookieCollection StatusCheckCookies(Uri uri, CrawlCredentialScope scope)
            => scope.IsInScope(uri) ? CookieJar.CopyCookies(uri) : null;

        /// <summary>
        /// Builds the link list from the browser page's links, keyed by HtmlNodeUrlTextHash. Links
        /// without a hash are dropped, and a repeated hash keeps the first link and only marks it
        /// Chrome again. For example, two anchors with the same hash give one row. Rows are sorted
        /// ordinally by Url.
        /// </summary>
        internal List<UrlCheckerLink> GetLinks()
        {
            var links = new Dictionary<long, UrlCheckerLink>();
            if (_chromeCrawledPage?.HtmlLinks?.Links != null)
            {
                foreach (var chromeLink in _chromeCrawledPage.HtmlLinks.Links)
                {
                    if (chromeLink.HtmlNodeUrlTextHash != null)
                    {
                        if (!links.TryGetValue(chromeLink.HtmlNodeUrlTextHash.Value, out var section))
                        {
                            var newLink = new UrlCheckerLink() { Link = chromeLink, Chrome = true };
                            chromeLink.Location = chromeLink.Location;
                            // Null nofollow and image flags become false, so the UI gets a
                            // definite value for every link.
                            chromeLink.IsNofollow = (chromeLink.IsNofollow == null) ? false : chromeLink.IsNofollow;
                            chromeLink.IsImage = (chromeLink.IsImage == null) ? false : chromeLink.IsImage;

                            links.Add(chromeLink.HtmlNodeUrlTextHash.Value, newLink);
                        }
                        else
                        {
                            section.Chrome = true;
                        }
                    }
                }
            }

            // Ordinal sort, so the order does not depend on the current culture.
            return (links.Values.OrderBy(l => l.Link.Url, StringComparer.Ordinal).ToList());
        }

        /// <summary>
        /// Feeds BuildResources with the recorded page data. A URL counts as disallowed only when
        /// robots.txt is known and rejects it for the recorded user agent.
        /// </summary>
        internal List<UrlSpotCheckerResource> GetResources()
            => BuildResources(
                _chromeUrlResource?.Resources ?? new List<Resource>(),
                _chromeCrawledPage?.Images,
                url => _robotsDotText != null && !_robotsDotText.IsUrlAllowed(url, _robotsUserAgent, out _));

        /// <summary>
        /// Merges the downloaded resources and the lazy-loaded <c>&lt;img&gt;</c> elements of the page into
        /// one resource list. Rows are sorted by <c>Url</c>, ordinally.
        /// Pure: no I/O, no state - the caller owns the robots.txt lookup via <paramref name="isDisallowed"/>,
        /// which is consulted only for new entries (<see cref="UrlSpotCheckerResource.Disallowed"/>).
        /// </summary>
        internal static List<UrlSpotCheckerResource> BuildResources(IEnumerable<Resource> downloadedResources, IEnumerable<ChromeImage> pageImages, Func<string, bool> isDisallowed)
        {
            // Keyed by UrlHash: the first resource with a given hash creates the row, and later
            // ones only set Chrome.
            var resources = new Dictionary<long, UrlSpotCheckerResource>();

            // Collect the images and URLs of the downloaded resources, so page images already
            // covered by them are not added a second time.
            var collectedImagesReferences = new HashSet<ChromeImage>(ReferenceEqualityComparer.Instance);
            // Holds every downloaded URL, image or not, so a page image whose src matches any
            // downloaded resource is skipped.
            var collectedImageUrls = new HashSet<string>(StringComparer.Ordinal);

            foreach (var resource in downloadedResources)
            {
                if (resource.Image != null)
                    collectedImagesReferences.Add(resource.Image);

                collectedImageUrls.Add(resource.Url);

                if (!resources.TryGetValue(resource.UrlHash, out var newResource))
                {
                    var section = new UrlSpotCheckerResource
                    {
                        SourceName = !resource.Source.HasValue ? "" : resource.Source.Value.ToString().SplitCamelCase(), // make it pretty: YesItIsCamelCase becomes Yes It Is Camel Case
                        Url = resource.Url,
                        UrlHash = resource.UrlHash,
                        Chrome = true,

                        Disallowed = isDisallowed(resource.Url)
                    };

                    // Sets at most one category flag, chosen by the resource's source.
                    SetResourceSource(resource, section);

                    resources.Add(resource.UrlHash, section);
                }
                else
                {
                    newResource.Chrome = true;
                }
            }

            // lazy-loaded img tags of the page that were not downloaded
            foreach (var image in pageImages ?? Array.Empty<ChromeImage>())
            {
                // CSS background images are not img elements, so they are skipped.
                if (image.IsCss)
                    continue;

                // Keeps only images with loading set to lazy in any letter case and with neither
                // the width nor the height attribute equal to 1. For example, LAZY with 300 by 200
                // passes, while a 1 by 1 image is skipped.
                var lazyImageNotExists = string.Equals(image.Loading, "lazy", StringComparison.OrdinalIgnoreCase)
                                         && image.AttributeWidth != 1
                                         && image.AttributeHeight != 1;

                if (!lazyImageNotExists)
                    continue;

                // Skipped when the same image object or the same src was already collected from
                // the downloaded resources.
                if (collectedImagesReferences.Contains(image) || collectedImageUrls.Contains(image.Src))
                    continue;

                // A hash of 0 is treated as unusable, and the image is skipped.
                var urlHash = UriHelper.UriHash(image.Src);
                if (urlHash == 0L)
                    continue;

                // Images sharing a src are added once.
                if (!resources.ContainsKey(urlHash))
                {
                    resources.Add(urlHash, new UrlSpotCheckerResource
                    {
                        SourceName = UriSource.ImageTag.ToString().SplitCamelCase(),
                        Url = image.Src,
                        UrlHash = urlHash,
                        IsImage = true,

                        Disallowed = isDisallowed(image.Src)
                    });
                }
            }

            // Rows are returned in ordinal Url order, regardless of insertion order.
            return resources.Values.OrderBy(r => r.Url, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Sets one category flag from the resource's source. Canonical, hreflang, alternate,
        /// sitemap and analytics sources set none on purpose, and any source not listed also sets
        /// none.
        /// </summary>
        private static void SetResourceSource(Resource resource, UrlSpotCheckerResource section)
        {
            switch (resource.Source)
            {
                case UriSource.CanonicalHTTPHeader:
                case UriSource.CanonicalNextHTTPHeader:
                case UriSource.CanonicalPreviousHTTPHeader:
                case UriSource.CanonicalLinkResponse:
                case UriSource.CanonicalNextLink:
                case UriSource.CanonicalPreviousLink:
                case UriSource.HreflangLink:
                case UriSource.HreflangHTTPHeader:
                case UriSource.AlternateLink:
                case UriSource.AlternateHTTPHeader:
                case UriSource.XMLSitemap:
                case UriSource.XMLSitemapHreflang:
                case UriSource.GoogleAnalytics:
                    break;

                case UriSource.AMPAudioTag:
                case UriSource.AMPVideoTag:
                case UriSource.VideoTag:
                case UriSource.AudioTag:
                case UriSource.PluginTag:
                    section.Misc = true;
                    break;

                case UriSource.StyleSheet:
                    section.StyleSheet = true;
                    break;

                case UriSource.ImageTag:
                case UriSource.AMPImageTag:
                case UriSource.StyleSheetImage:
                case UriSource.IconImage:
                case UriSource.PictureTag:
                case UriSource.FaviconImage:
                case UriSource.ImageSrcSet:
                case UriSource.PictureSrcSet:
                case UriSource.ScriptImage:
                    section.IsImage = true;
                    break;

                case UriSource.FontLink:
                    section.Font = true;
                    break;

                case UriSource.Javascript:
                case UriSource.IframeOrAjax:
                case UriSource.Ajax:
                    section.JavaScript = true;
                    break;
            }
        }

        /// <summary>
        /// Fetches the page with the HTTP client requester, using a pooled PageToCrawl initialized
        /// from the URI cache entry. Any exception ends up as the message in Error, and the method
        /// returns null.
        /// </summary>
        private CrawledPage BuildHtmlResults(UriCache uriCache, IWebsiteAuditorConfiguration configuration, Uri uri, WebContentExtractor extractor, CancellationTokenSource cancellation, WebsiteAuditCrawl websiteAuditCrawl)
        {
            try
            {
                // The cache entry is built from the original URL text of the URI.
                var (_, uriEntry) = uriCache.TryParse(UriType.Link, uri, uri.OriginalUrl());
                var pageToCrawl = ObjectPoolRegistry.PageToCrawlPool.Get();
                pageToCrawl.Initialize(uriEntry);

                return ((IPageRequester)new HttpClientPageRequester(_logger, configuration, extractor, cancellation))
                    .MakeRequest(
                        pageToCrawl,
                        websiteAuditCrawl,
                        _logger
                    );
            }
            catch (Exception ex)
            {
                _checkerResults.Error = ex.Message;
                return null;
            }
          }

        /// <summary>
        /// Turns a crawled page into results. It copies both HTML versions and the headers, parses
        /// URIs, counts links, runs the analyzer, publishes the coverage stores, and then adds
        /// applications, captures, hints and the score. The analyzer's result is returned, and
        /// Check passes it on as the browser page's UrlResource.
        /// </summary>
        private UrlResource AddCrawlPageData(UriParser uriParser, IWebsiteAuditorConfiguration configuration, CrawledPage crawledPage, UrlResourceAnalyzer urlResourceAnalyzer, WebsiteAuditCrawl websiteAuditCrawl)
        {
            // toggle this so that the hints files are handled correctly
            crawledPage.IsInternal = true;
            // Both HTML versions are copied before the analysis, so they are present even when the
            // status turns out null.
            _checkerResults.RenderedHtml = crawledPage.Data?.HtmlDocument?.RenderedDocument?.Document.Source.Text;
            _checkerResults.ResponseHtml =  crawledPage.Data?.HtmlDocument?.ResponseDocument?.Document.Source.Text;

            // need to do this bit, as it does not get populated when we manually crawl the page
            var totalOutgoingNavigationLinkCount = 0;
            var totalContentAreaExternalLinkCount = 0;

            // Without an HTTP response, no headers are copied, no URIs are parsed, and both link
            // counts stay at 0.
            if (crawledPage.HttpWebResponse != null)
            {
                foreach (string headerName in crawledPage.HttpWebResponse.Headers)
                {
                    _checkerResults.Headers.Add(headerName, crawledPage.HttpWebResponse.Headers[headerName]);
                }

                // Marks the HTML as JavaScript-rendered only when the configuration's crawler type
                // is Browser.
                crawledPage.ParsedUris = uriParser.Parse(new UriParserOptions
                {
                    HtmlRenderedJavaScript = configuration.CrawlerType == CrawlerType.Browser,
                    IncludeAnchors = true,
                    Uri = crawledPage.Uri,
                    BaseUri = crawledPage.Uri,
                    RenderedDom = crawledPage.RenderedDom,
                    ResponseDom = crawledPage.ResponseDom,
                    HttpHeaders = crawledPage.HttpWebResponse.Headers,
                    IncludeAnchorBookmarks = true,
                });

                // this is not properly handled as result of the splitting of PageBody analysis - these are set by the analyser service
                if (crawledPage.HtmlLinks != null && crawledPage.HtmlLinks.Links.HasItems())
                {
                    // Internal links outside the content area, and external links inside it. For
                    // example, 3 internal navigation links, 1 internal content link and 2 external
                    // content links give 3 and 2.
                    totalOutgoingNavigationLinkCount = crawledPage.HtmlLinks.Links.Count(l => l.IsInternal && l.Location != LinkLocation.Content);
                    totalContentAreaExternalLinkCount = crawledPage.HtmlLinks.Links.Count(l => !l.IsInternal && l.Location == LinkLocation.Content);
                }
            }

            // Runs before the counts are set, so the two values above overwrite whatever the
            // analyzer put in these fields.
            var result = urlResourceAnalyzer.AnalyzeSuccessfulUrl(crawledPage);

            result.OutgoingNavigationLinkCount = totalOutgoingNavigationLinkCount;
            result.ContentAreaExternalLinkCount = totalContentAreaExternalLinkCount;

            // The converted object is later indexed through IDictionary<string, object> when the
            // status is null, so that cast depends on the shape Convert returns.
            _checkerResults.UrlResource = DynamicConverter.Convert<UrlResource>(result, false);

            // sets up a ParsedStyleSheets object for the UI, as this does not have the parsed ones
            // can do this by getting the parsed ones from websiteAuditCrawl.ParsedStyleSheets
            // and calculating what isn't on there from the urlResource.Resources
            _checkerResults.ParsedStyleSheets = websiteAuditCrawl.ParsedStyleSheets.Values;
            // OrginalSize is the length of the original text in characters and is set only when
            // that text is present. The used size and unused percentage are computed for every
            // sheet.
            foreach (var parsedStyleSheet in _checkerResults.ParsedStyleSheets)
            {
                if (parsedStyleSheet.OrginalText.IsNotNullOrEmpty())
                {
                    parsedStyleSheet.OrginalSize = parsedStyleSheet.OrginalText.Length;
                }

                parsedStyleSheet.UsedSize = parsedStyleSheet.TotalUsedSize();
                parsedStyleSheet.UnusedPercentage = parsedStyleSheet.CalculateUnusedPercentage();
            }

            _checkerResults.ParsedScripts = websiteAuditCrawl.ParsedScripts.Values;
            // Scripts get the same size and unused-percentage pass as stylesheets.
            foreach (var parsedScript in _checkerResults.ParsedScripts)
            {
                if (parsedScript.OrginalText.IsNotNullOrEmpty())
                {
                    parsedScript.OrginalSize = parsedScript.OrginalText.Length;
                }

                parsedScript.UsedSize = parsedScript.TotalUsedSize();
                parsedScript.UnusedPercentage = parsedScript.CalculateUnusedPercentage();
            }

            // With no status, the resource shows "error" and the method returns early: no
            // applications, captures, hints or score are filled.
            if (result.HttpStatus == null)
            {
                ((IDictionary<string, object>)_checkerResults.UrlResource)[nameof(UrlResource.HttpStatus)] = "error";

                return result;
            }

            if (crawledPage.Applications.HasItems())
            {
                // Applications are looked up only when the page detected any.
                _checkerResults.Applications = WappalyzerClient.GetApplications(crawledPage.Applications);
            }

            _checkerResults.ScreenCaptures = result.ScreenCaptures;

            // NB - technically, this is not the correct crawl ID, as it will be crawl order, but whatever
            websiteAuditCrawl.Id = Convert.ToInt64(DateTime.Now.ToString("yyyyMMddHHmmssmmm", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) + (int)configuration.CrawlerType;

            // Hints are built from the crawl record and the analysis. Their flattened list feeds
            // the score below.
            _checkerResults.SectionHintsResponse = UrlHintsQuery.BuildHints(websiteAuditCrawl, result, null);

            // calculate the score
            var hints = _checkerResults.SectionHintsResponse.SectionHints.SelectMany(h => h.Hints).ToArray();

            // The health-score weighting passed to the calculator, together with a fresh
            // HintStatistics.
            const decimal healthScoreWeighting = 2.0m;
            _checkerResults.ScoreResults = HintScoreCalculator.CalculateScore(websiteAuditCrawl.Settings, new HintStatistics(), hints, healthScoreWeighting, true, false, false, _logger);
            return result;
        }

        /// <summary>
        /// Renders the page through the browser requester and always closes the requester in the
        /// finally, on success too. TryParse runs outside the try, so an exception from it goes to
        /// Check's catch without setting Error here.
        /// </summary>
        private CrawledPage BuildChromeResults(UriCache uriCache, IWebsiteAuditorConfiguration configuration, Uri uri, WebContentExtractor extractor, CancellationTokenSource cancellation,
            WebsiteAuditCrawl websiteAuditCrawl, ExternalHostDecisionMaker decisionMaker)
        {
            ChromePageRequester chromeRequester = null;
            var (_, uriEntry) = uriCache.TryParse(UriType.Link, uri, uri.OriginalUrl());

            try
            {
                var pageToCrawl = ObjectPoolRegistry.PageToCrawlPool.Get();
                pageToCrawl.Initialize(uriEntry);
                chromeRequester = new ChromePageRequester(uriCache, configuration, extractor, decisionMaker, cancellation, _logger);
                var crawledPage = chromeRequester.MakeRequest(pageToCrawl, websiteAuditCrawl, _logger);

                return crawledPage;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Single Page Analysis Error for {Url}", uri.AbsoluteUri);
                _checkerResults.Error = ex.Message;
            }
            finally
            {
                // Runs after a return inside the try as well, so the browser requester is closed
                // on every path.
                chromeRequester?.Close();
            }

            return null;
        }

        /// <summary>
        /// Validates the server's TLS setup. An unknown check id is refused. The configuration
        /// comes from this instance first, then from the check's context, then from a new license
        /// request, whose exceptions are swallowed and end in null.
        /// </summary>
        public SslValidatorResult CheckServerSecurity(Uri uri, WebsiteAuditCrawlSettings settings, string checkId = null)
        {
            if (IsUnknownCheck(checkId))
            {
                _logger.Warning("URL check {CheckId} has expired or does not exist; server security check of {Url} refused", checkId, uri);
                return null;
            }

            // make sure we do security headers check at domain level
            var url = uri.ToDomainUri().ToString();
            var transaction = new WebsiteAuditCrawl { Url = url, JobId = 1, AuditType = WebsiteAuditType.Standard, Settings = settings };

            // Falls back to the check's cached configuration and stores it in the field, so later
            // calls on this instance reuse it.
            if (_configuration == null)
            {
                // fall back to the configuration cached for the check, then try to fetch one
                _configuration = UrlSpotCheckContexts.Shared.Find(checkId)?.Configuration;
            }

            if (_configuration == null)
            {
                try
                {
                    var request = new LicensedConfigurationRequest(_subscriptionLicense)
                    {
                        Url = transaction.Url,
                        Settings = JsonHelper.Serialize(transaction.Settings),
                        PreAudit = JsonHelper.Serialize(transaction.PreAuditResults),
                        VersionMajor = transaction.VersionMajor,
                        VersionMinor = transaction.VersionMinor,
                        VersionBuild = transaction.VersionBuild,
                    };

                    _configuration = _licenseClient.GetWebsiteAuditorConfiguration<WebsiteAuditorConfiguration>(request);
                    _configuration.Init(transaction.Url);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            // license request might fail, returning null
            if (_configuration == null)
            {
                _logger.Error("SPA - configuration is null for {Url}", url);
                return null;
            }

            // The validator is disposed when the method returns, after Check has produced its
            // result.
            using var sslValidator = new SslValidator(_configuration);
            return sslValidator.Check(uri);
        }

        /// <summary>
        /// Asks the PageSpeed v5 endpoint for the desktop strategy, with the URL-encoded original
        /// URL as the target. It returns the raw response body, or null when the check is unknown.
        /// </summary>
        public static string DesktopPageSpeed(Uri uri, string checkId = null)
        {
            string url = HttpUtility.UrlEncode(uri.OriginalUrl());
            Uri apiUri = UriHelper.TryCreate(Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi($"https://www.googleapis.com/pagespeedonline/v5/runPagespeed?key={GoogleStatics.DesktopPageSpeedApiKey}&url={url}&strategy=desktop"));

            return PageSpeed(apiUri, checkId);
        }

        /// <summary>
        /// The mobile counterpart of DesktopPageSpeed, using the mobile key and strategy.
        /// </summary>
        public static string MobilePageSpeed(Uri uri, string checkId = null)
        {
            string url = HttpUtility.UrlEncode(uri.OriginalUrl());
            Uri apiUri = UriHelper.TryCreate(Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi($"https://www.googleapis.com/pagespeedonline/v5/runPagespeed?key={GoogleStatics.MobilePageSpeedApiKey}&url={url}&strategy=mobile"));

            return PageSpeed(apiUri, checkId);
        }

        /// <summary>
        /// Runs only under a known check, whose cached configuration drives the request. The
        /// request sends no cookies, with the scope set to None, and returns the response content.
        /// </summary>
        private static string PageSpeed(Uri apiUri, string checkId)
        {
            // use the configuration cached for the check
            var apiConfig = UrlSpotCheckContexts.Shared.Find(checkId)?.Configuration;
            if (apiConfig == null)
                return null;

            return HttpRequester.GetString(apiUri, apiConfig, null, null, false, false, CrawlCredentialScope.None).Content;
        }

        /// <summary>
        /// Posts a JSON body naming the URL to the mobile-friendly test endpoint. Like the
        /// page-speed calls, it returns null when the check has no cached configuration.
        /// </summary>
        public static string MobileFriendlyTest(Uri uri, string checkId = null)
        {
            string api = Dalrotix.Common.Configuration.BackendEnvironment.GoogleApi("https://searchconsole.googleapis.com/v1/urlTestingTools/mobileFriendlyTest:run?key=") + GoogleStatics.MobileFriendlyTestApiKey;
            // The UrlToTest placeholder in this template is replaced with the original URL just
            // before posting.
            const string JsonContent = "{ \"url\": \"" + "{UrlToTest}" + "\", \"requestScreenshot\": false }";

            var apiConfig = UrlSpotCheckContexts.Shared.Find(checkId)?.Configuration;
            if (apiConfig == null)
                return null;

            var apiUri = UriHelper.TryCreate(api);
            var json = JsonContent.Replace("{UrlToTest}", uri.OriginalUrl());
            // Returns the raw response body to the caller.
            return HttpRequester.PostJson(apiUri, apiConfig, json).Content;
        }
    }
}
