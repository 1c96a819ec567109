/*
 * Runs a one-off check of a start URL before a full audit and collects the findings in a
 * PreAuditResults object. Analyze creates fresh results, checks the audit's data directory, and
 * applies the audit's settings and sitemaps to the configuration. It then fills domain and IP
 * details and renders the start URL once in Chrome. From that render it works out status,
 * redirect, firewall, robots, canonical, technology, analytics and link-count findings. When the
 * status is "OK" it adds summary categories last. Every step writes into the shared _config and
 * _results fields, so the order of calls inside Analyze matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Extensions.Http;
using PuppeteerSharp;
using Serilog;
using Dalrotix.Common;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Http;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.UserAgents;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.Robots;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.Core.Cdn;
using Dalrotix.Core.Crawler.Shopify;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.HtmlParser.QueryExtensions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Licensing;
using Dalrotix.WebsiteAuditor.Contracts;
using Dalrotix.HtmlParser.Abstractions.Dom;
using StringExtensions = Dalrotix.Common.Extensions.StringExtensions;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.PreAudit
{
    public partial class PreAuditChecker
    {
        /// <summary>
        /// Matches Google Analytics property IDs such as UA-12345678-1.
        /// </summary>
        [GeneratedRegex(@"UA-[0-9]+-[0-9]+", RegexOptions.CultureInvariant, 1000)]
        private static partial Regex GoogleAnalyticsRegexGen();

        /// <summary>
        /// Built once and shared by all instances. The generated regex carries a one-second match
        /// timeout, so a very slow match throws rather than hanging. Because the scan runs inside
        /// CheckStartUrlWithChrome's try block, such a timeout ends up reported as an unexpected
        /// Chrome failure.
        /// </summary>
        private static readonly Regex GoogleAnalyticsCode = GoogleAnalyticsRegexGen();

        /// <summary>
        /// Scoped to this class with ForContext, so every entry it writes carries the source type.
        /// </summary>
        private readonly ILogger _logger;
        private readonly Uri _uri;
        private readonly UriCache _uriCache;
        /// <summary>
        /// Optional renderer that replaces the Chrome process pool; only the internal constructor
        /// sets it, and when it is null a one-process pool is created for each check.
        /// </summary>
        private readonly Func<ChromeSessionResponse> _chromeFetcher;

        /// <summary>
        /// Mutated during a run: Analyze and the Chrome setup overwrite its settings, so a second
        /// Analyze on the same instance starts from the values the first run left behind.
        /// </summary>
        private IWebsiteAuditorConfiguration _config;
        /// <summary>
        /// Replaced at the start of every Analyze call and filled step by step; every helper writes
        /// into this instance rather than returning values.
        /// </summary>
        private PreAuditResults _results;
        private WebsiteAudit _websiteAudit;

        /// <summary>
        /// Builds its own configuration from the global settings plus the requester config. uri,
        /// config and logger must not be null, while uriCache is stored without a check.
        /// </summary>
        public PreAuditChecker(
            UriCache uriCache,
            ILogger logger,
            Uri uri,
            bool crawlOutsideFolder,
            IWebRequesterConfig config)
        {
            ArgumentNullException.ThrowIfNull(uri);
            ArgumentNullException.ThrowIfNull(config);
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext(GetType());
            _uriCache = uriCache;
            _uri = uri;
            BuildConfig(config, crawlOutsideFolder);
        }

        /// <summary>
        /// Takes a ready-made configuration and skips BuildConfig, so Init is not called here and
        /// the configuration is used exactly as the caller prepared it.
        /// </summary>
        internal PreAuditChecker(
            UriCache uriCache,
            ILogger logger,
            Uri uri,
            IWebsiteAuditorConfiguration config,
            Func<ChromeSessionResponse> chromeFetcher = null)
        {
            ArgumentNullException.ThrowIfNull(uri);
            ArgumentNullException.ThrowIfNull(config);
            _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext(GetType());
            _uriCache = uriCache;
            _uri = uri;
            _config = config;
            _chromeFetcher = chromeFetcher;
        }

        private void BuildConfig(IWebRequesterConfig config, bool crawlOutsideFolder)
        {
            // Proxy values come from the application-wide settings, while authentication, cookies,
            // user agent, language and headers come from the per-request config passed in.
            var settings = StaticServiceProvider.Common.SettingsHelper.Settings;

            _config = new WebsiteAuditorConfiguration();
            _config.LocalProxyPort = settings.LocalProxyPort;
            _config.ProxyHost = settings.ProxyHost;
            _config.ProxyPassword = settings.ProxyPassword;
            _config.ProxyUsername = settings.ProxyUsername;
            _config.ProxyPort = settings.ProxyPort;
            _config.HttpPassword = config.HttpPassword;
            _config.HttpUsername = config.HttpUsername;
            _config.HttpAuthType = config.HttpAuthType;
            _config.IsHttpAuthenticationEnabled = config.IsHttpAuthenticationEnabled;

            _config.ShouldCrawlPagesOutsideOfDirectory = crawlOutsideFolder;
            _config.EnableCookies = config.EnableCookies;

            // The requested user agent is normalised first; the fallback below only applies if
            // that result is null or empty.
            _config.UserAgentString = UserAgentFixer.FixUserAgent(config.UserAgentString);
            _config.AcceptLanguage = config.AcceptLanguage;

            _config.CustomHeaders = config.CustomHeaders;

            if (_config.UserAgentString.IsNullOrEmpty())
            {
                // The literal default "Custom" (ordinal, case-sensitive) selects the user-entered
                // string, which is used as typed; any other default is passed through
                // FixUserAgent.
                _config.UserAgentString = string.Equals(settings.DefaultUserAgent, "Custom", StringComparison.Ordinal)
                    ? settings.CustomUserAgent
                    : UserAgentFixer.FixUserAgent(settings.DefaultUserAgent);
            }

            // The global default language is used only when none was requested and a default
            // actually exists, so an empty default never overwrites an empty value.
            if (_config.AcceptLanguage.IsNullOrEmpty() && settings.DefaultAcceptLanguage.IsNotNullOrEmpty())
            {
                _config.AcceptLanguage = settings.DefaultAcceptLanguage;
            }

            // Runs last so Init sees every value assigned above, using the start URL as an
            // absolute URL.
            _config.Init(_uri.ToAbsoluteUrl(false));
        }

        public PreAuditResults Analyze(WebsiteAudit websiteAudit = null)
        {
            // A new results object per call means no findings carry over from a previous run.
            _results = new PreAuditResults();

            // On an invalid data directory only Message is set and every other result keeps its
            // default, because the checks below never run.
            if (!TryValidateDataDirectory(websiteAudit, _results))
            {
                return _results;
            }

            _websiteAudit = websiteAudit;

            // Audit settings override the TLD and replace the custom headers outright, even if the
            // audit's value is null. Init is then re-run with the domain URL so the derived
            // configuration reflects them.
            if (_websiteAudit?.Settings != null)
            {
                _config.Tld = _websiteAudit.Settings.Tld;
                _config.CustomHeaders = _websiteAudit.Settings.CustomHeaders;
                _config.Init(_uri.ToDomainUrl());
            }

            _results.OriginalUrl = _uri.OriginalUrl();

            // Creates the single unnamed section that later steps reach as Sections[0]. It must
            // exist before ApplyTechnologies, CheckRobotsDirectives and AddAnalysisCategories run,
            // or their index access would fail.
            _results.PreAuditAnalysis.Sections.Add(new PreAuditAnalysisSection { Name = string.Empty });

            CopyConfiguredSitemaps();

            // Saved before the lookup and render steps and written back afterwards, passed through
            // FixUserAgent again. Whatever those steps leave in UserAgentString therefore does not
            // carry into later use of _config.
            var user_agent_restore = _config.UserAgentString;

            // Domain and IP lookups catch their own errors, so a failed lookup never stops the
            // Chrome render that follows.
            FillDomainInformation();
            FillIpAddresses();
            CheckStartUrlWithChrome();
            // Must come after the Chrome check because it reads Status, the link counts and the
            // firewall flags that the render sets.
            AddAnalysisCategories();

            _config.UserAgentString = UserAgentFixer.FixUserAgent(user_agent_restore);

            return _results;
        }

        /// <summary>
        /// A null audit is valid and skips both checks. An empty recorded path is reported before
        /// the existence test, and a missing directory produces a message that includes the path.
        /// Either failure returns false with only Message set.
        /// </summary>
        internal static bool TryValidateDataDirectory(WebsiteAudit websiteAudit, PreAuditResults results)
        {
            if (websiteAudit != null && websiteAudit.DataDirectoryPath.IsNullOrEmpty())
            {
                results.Message = "Dalrotix has no data folder recorded for this project, so the audit cannot start. Check that the folder set in Settings > Data exists and can be written to, then delete this project and create it again. If the problem continues, please contact support@vendor.example.";
                return false;
            }

            if (websiteAudit != null && !System.IO.Directory.Exists(websiteAudit.DataDirectoryPath))
            {
                results.Message = "Audit database was not found - Dalrotix could not find the data for this audit. The data is stored " + websiteAudit.DataDirectoryPath + ".";
                return false;
            }

            return true;
        }

        private void CopyConfiguredSitemaps()
        {
            // The sitemap list is a single text block with one URL per line; a missing audit,
            // missing settings or empty text leave Sitemaps untouched.
            var configuredSitemaps = _websiteAudit?.Settings?.XmlSitemapList;
            if (configuredSitemaps.IsNullOrEmpty())
            {
                return;
            }

            // Splits on each newline character separately and drops empty entries, so CRLF text
            // gives no blank items. Whitespace-only lines are filtered out, but entries are not
            // trimmed. Example: "a\r\nb\r\n\r\na" adds "a" then "b", and the second "a" is skipped
            // as already present.
            foreach (var sitemap in configuredSitemaps
                .Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                .Where(l => !l.IsNullOrWhiteSpace()))
            {
                if (!_results.Sitemaps.Contains(sitemap))
                {
                    _results.Sitemaps.Add(sitemap);
                }
            }
        }

        private void CheckStartUrlWithChrome()
        {
            _logger.Information("Checking start URL with Chrome: {Url}", _uri.AbsoluteUri);

            // Chrome settings must be applied before either render path runs, since both read them
            // from _config.
            ConfigureChromeForPreAudit();

            ChromeProcessPool pool = null;
            try
            {
                ChromeSessionResponse chromeResponse;
                // An injected renderer wins; the pool variable then stays null, so the finally
                // block has nothing to dispose.
                if (_chromeFetcher != null)
                {
                    chromeResponse = _chromeFetcher();
                }
                else
                {
                    // A pool of one process is enough for the single URL rendered here.
                    pool = ChromeProcessPoolFactory.Create(_logger, 1);
                    var cdnHostedDecision = new CdnHostDecisionMaker(_logger, _uri, Array.Empty<string>());
                    // No cancellation token is passed, so the render is bounded only by the
                    // Chrome timeouts configured earlier.
                    chromeResponse = pool.GetResponse(_uriCache, _uri, UriSource.Anchor, _config, cdnHostedDecision, null, null, _logger);
                }
                // Any exception from rendering or from the analysis inside ApplyChromeResponse
                // lands in the catch below, which replaces whatever results had been set with a
                // generic Chrome failure.
                ApplyChromeResponse(chromeResponse);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Chrome pre-audit failed for {Url}", _uri.AbsoluteUri);
                SetChromeFailure("The pre-audit check failed because of an unexpected error.");
            }
            finally
            {
                // Disposed whether the render succeeded or threw, so the Chrome process does not
                // outlive the check.
                pool?.Dispose();
            }
        }

        /// <summary>
        /// Configures Chrome for a single, short render of the start URL.
        /// </summary>
        private void ConfigureChromeForPreAudit()
        {
            // Browser resources are loaded so network entries exist for script and technology
            // detection, while screenshots, shadow DOM and iframes are turned off.
            _config.ChromeSettings.LoadBrowserResources = true;
            _config.ChromeSettings.DoScreenCapture = false;
            _config.ChromeSettings.EnableShadowDom = false;
            _config.ChromeSettings.EnableIframes = false;
            _config.ChromeSettings.RenderTimeout = 5;
            _config.ChromeSettings.WaitUntilNavigation = WaitUntilChromeNavigation.Load;
            // Without cookies each session is isolated; with cookies enabled, isolation is turned
            // off.
            _config.ChromeSettings.EnableSessionIsolation = !_config.EnableCookies;
            _config.BlockThirdPartyTrackingScripts = true;
            _config.DoFrontEndAudit = false;
            _config.ResourceAnalysis = true;
            _config.DoTechnologiesAudit = true;
            _config.DoContentExtraction = true;
            _config.KeepJavaScriptQueryStringParams = true;
            _config.KeepStyleSheetQueryStringParams = true;

            // Must follow the assignments above, because the blocked URL patterns and Chrome
            // timeouts are derived from them.
            RefreshDerivedChromeConfiguration();
        }

        /// <summary>
        /// Adds tracking to the blocked resource categories, then refreshes the blocked URL
        /// patterns and the Chrome timeouts derived from the configuration.
        /// </summary>
        private void RefreshDerivedChromeConfiguration()
        {
            // Tracking is added to the blocked categories first, so the patterns built next
            // include it.
            EnableTrackingInResourceBlocking();

            _config.SetBlockedUrlPatterns();

            // Only the concrete WebsiteAuditorConfiguration has InitChromeTimeouts; other
            // implementations keep whatever timeouts they already hold.
            if (_config is WebsiteAuditorConfiguration configuration)
            {
                configuration.InitChromeTimeouts();
            }
        }

        private void EnableTrackingInResourceBlocking()
        {
            var current = _config.ResourceBlocking;
            // With no blocking settings, nothing is blocked and tracking is not added either.
            if (current is null)
            {
                return;
            }

            // Replaces the object instead of changing it, leaving the original settings instance
            // as it was. The bitwise OR keeps every category already enabled and adds AllTracking,
            // and the custom domain and pattern lists are carried over as they are.
            _config.ResourceBlocking = new Dalrotix.Configuration.Crawler.ResourceBlockingSettings
            {
                EnabledCategories = current.EnabledCategories | Dalrotix.Configuration.Crawler.ResourceBlockingCategory.AllTracking,
                CustomBlockedDomains = current.CustomBlockedDomains,
                CustomBlockedUrlPatterns = current.CustomBlockedUrlPatterns,
                CustomAllowedDomains = current.CustomAllowedDomains
            };
        }

        private void ApplyChromeResponse(ChromeSessionResponse chromeResponse)
        {
            // On any unusable response the failure is already written to _results, so nothing else
            // is analysed.
            if (!TryGetChromeDocument(chromeResponse, out chromeResponse))
            {
                return;
            }

            var response = new ChromeHttpWebResponseWrapper(chromeResponse.UrlEntry, chromeResponse.Cookies);

            var statusCode = (int)response.StatusCode;
            _results.StatusCode = statusCode;

            // Firewall and Incapsula detection run before the status branches, so they are
            // reported on error responses such as 403 as well as on successful ones.
            CheckForWebFirewall(response);
            DetectIncapsula(chromeResponse);

            // A response is treated as a redirect whenever it is flagged as one, whatever its
            // status.
            if (chromeResponse.UrlEntry.IsRedirect)
            {
                // The password-gate step must follow ApplyRedirectResult because it reads the
                // RedirectedUrl just stored.
                ApplyRedirectResult(chromeResponse, response, statusCode);
                ApplyPasswordGateRedirect();
            }
            else if (statusCode == (int)HttpStatusCode.Unauthorized)
            {
                // Only 401 responses are checked for NTLM. Status and Message both take the
                // server's status description.
                DetectNtlm(response);
                _results.Status = response.StatusDescription;
                _results.Message = response.StatusDescription;
            }
            else if (statusCode != (int)HttpStatusCode.OK)
            {
                ApplyNonSuccessStatus(response);
            }
            else
            {
                _results.Status = "OK";
                // Only a non-redirect 200 reaches page analysis, so link counts, canonicals,
                // robots directives and technologies stay at their defaults for every other
                // outcome.
                AnalyzeStartUrlPage(chromeResponse, response);
            }
        }

        private bool TryGetChromeDocument(ChromeSessionResponse chromeResponse, out ChromeSessionResponse document)
        {
            // The out value is always the input response; the bool alone tells the caller whether
            // to continue.
            document = chromeResponse;

            if (chromeResponse == null)
            {
                _logger.Error("No Chrome Response Returned for {Url}", _uri.AbsoluteUri);
                SetChromeFailure("Chrome Crawler did not, or could not, process the URL.", includeDesktopOnlyMessage: true);
                return false;
            }

            if (chromeResponse.Exception != null)
            {
                // Navigation failures that yield an error code are expected site-side problems and
                // get no restart hint. Other exceptions fall through and get the default hint.
                var navigationError = ChromeNavigationErrorClassifier.ExtractErrorCode(chromeResponse.Exception);
                if (navigationError != null)
                {
                    _logger.Warning("The URL could not be loaded: {Url} error={NavigationError}", _uri.AbsoluteUri, navigationError);
                    SetChromeFailure(ChromeNavigationErrorClassifier.IsConnectionReset(navigationError)
                            ? $"The site closed the connection before returning a response ({navigationError})."
                            : $"Chrome could not load the URL ({navigationError}).",
                        includeDesktopOnlyMessage: false);
                    return false;
                }

                _logger.Error(chromeResponse.Exception, "Chrome Errored Whilst Navigating to {Url}", _uri.AbsoluteUri);
                SetChromeFailure("Chrome errored whilst loading the URL.");
                return false;
            }

            if (chromeResponse.WebException != null)
            {
                // The full exception text, stack included, becomes the user-facing message.
                SetChromeFailure(chromeResponse.WebException.ToString(), includeDesktopOnlyMessage: false);
                return false;
            }

            if (chromeResponse.TimedOut)
            {
                SetChromeFailure("The Chrome Crawler timed out whilst processing the URL.", includeDesktopOnlyMessage: false);
                return false;
            }

            // Requests and responses are combined into entries when none exist yet, which has to
            // happen before UrlEntry is read below.
            if (chromeResponse.Entries.Count == 0)
            {
                chromeResponse.CombineRequestsAndResponses();
            }

            // A main entry without a status code means no HTTP response came back, even if Chrome
            // reported no error.
            if (chromeResponse.UrlEntry == null || !chromeResponse.UrlEntry.StatusCode.HasValue)
            {
                SetChromeFailure("The web server did not return a HTTP response for the URL.", includeDesktopOnlyMessage: false);
                return false;
            }

            document = chromeResponse;
            return true;
        }

        private void ApplyRedirectResult(ChromeSessionResponse chromeResponse, IHttpWebResponseWrapper httpResponse, int statusCode)
        {
            // Stored first so ApplyPasswordGateRedirect can inspect the target.
            _results.RedirectedUrl = chromeResponse.UrlEntry.RedirectToUrl;

            // Covers responses flagged as redirects but carrying a non-3xx status, such as a page
            // that redirected after loading. Example: status 200 with RequestRedirectedStatusCode
            // 301 gives 301; with 0 it gives 302.
            if (statusCode < 300 || statusCode >= 400)
            {
                _results.StatusCode = chromeResponse.RequestRedirectedStatusCode > 0
                    ? chromeResponse.RequestRedirectedStatusCode
                    : (int)HttpStatusCode.Redirect;
            }

            _results.Status = "Redirect";
            _results.Message = httpResponse.StatusDescription;
        }

        /// <summary>
        /// If the start URL redirected to a storefront password gate, either offers the resolved
        /// audit URL or keeps the original URL with an actionable message.
        /// </summary>
        private void ApplyPasswordGateRedirect()
        {
            // The helper decides whether the target is a storefront password page; anything else
            // leaves the plain redirect result unchanged.
            if (!ShopifyCrawlDefaults.IsPasswordGateRedirect(_results.RedirectedUrl))
            {
                return;
            }

            var resolvedUrl = ShopifyCrawlDefaults.ResolveAuditUrlAfterRedirect(_uri.AbsoluteUri, _results.RedirectedUrl);

            // If resolving yields a URL other than the start URL (ordinal comparison), that URL is
            // offered as the redirect target instead of the password page.
            if (!string.Equals(resolvedUrl, _uri.AbsoluteUri, StringComparison.Ordinal))
            {
                _logger.Information("Start URL redirects to a password gate on {RedirectedUrl}; offering {ResolvedUrl}",
                    _results.RedirectedUrl,
                    resolvedUrl);

                _results.RedirectedUrl = resolvedUrl;
                return;
            }

            _logger.Information("Start URL {Url} is behind a storefront password gate; keeping it as the start URL", _uri.AbsoluteUri);

            // When the start URL itself is the audit URL, the redirect is cleared and the result
            // is reported as a 200 "OK". AddAnalysisCategories then runs even though no page
            // analysis happened, so its link counts show zero.
            _results.RedirectedUrl = null;
            _results.Status = "OK";
            _results.StatusCode = (int)HttpStatusCode.OK;

            _results.Message =
                "This site is behind a storefront password (it redirects to /password). Enter the Shopify Storefront Password in the audit settings, or the audit will crawl only the password page.";
        }

        private void ApplyNonSuccessStatus(IHttpWebResponseWrapper httpResponse)
        {
            // An empty description falls back to "Error" so Status is never blank.
            _results.Status = httpResponse.StatusDescription.IsNotNullOrEmpty()
                ? httpResponse.StatusDescription
                : "Error";

            // A proxy counts as in use when either host or port is set. The proxy hint replaces
            // the description only for status 0 or any status above 399. Example: 407 with a proxy
            // host gives the proxy message, while 304 keeps the server's description.
            var usesProxy = _config.ProxyHost.IsNotNullOrEmpty() || _config.ProxyPort != 0;
            var suspectProxy = _results.StatusCode == 0 || _results.StatusCode > 399;
            _results.Message = usesProxy && suspectProxy
                ? "Possible Proxy Failure - Please check your proxy in settings is working correctly."
                : httpResponse.StatusDescription;
        }

        private void SetChromeFailure(string message, bool includeDesktopOnlyMessage = true)
        {
            // Outcomes: with the hint requested on a desktop, the message gains a restart sentence
            // and is stored in both fields. With the hint requested in the cloud, the plain
            // message is stored but ChromeErrorMessage is left unset. Without the hint, the plain
            // message is stored in both fields.
            var inCloud = IsRunningInCloud();
            var finalMessage = includeDesktopOnlyMessage && !inCloud
                ? $"{message} Please restart your computer and try again."
                : message;

            // Each call overwrites Status and Message, so the last failure recorded wins.
            _results.ChromeFailed = true;
            _results.Status = "Error";
            _results.Message = finalMessage;

            if (!includeDesktopOnlyMessage || !inCloud)
            {
                _results.ChromeErrorMessage = finalMessage;
            }
        }

        private static bool IsRunningInCloud()
        {
            try
            {
                // Cloud mode is reported only when the service provider has been built and the
                // config flag is explicitly true. Any exception during the lookup falls back to
                // desktop behaviour.
                return StaticServiceProvider.ServiceCollection.Provider != null
                       && StaticServiceProvider.Common.DalrotixConfig?.IsCloud == true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void AnalyzeStartUrlPage(ChromeSessionResponse chromeResponse, IHttpWebResponseWrapper httpResponse)
        {
            var dom = chromeResponse.PageHtmlDocuments?.ResponseDocument;
            var renderedDom = chromeResponse.PageHtmlDocuments?.RenderedDocument;
            // With no page documents both comparisons are false, so HtmlEmpty becomes true. Either
            // the raw or the rendered HTML being non-empty counts as data.
            var htmlHasData = chromeResponse.PageHtmlDocuments?.ResponseHtml.Length > 0
                || chromeResponse.PageHtmlDocuments?.RenderedHtml.Length > 0;

            _results.HtmlEmpty = !htmlHasData;
            _results.ChromeScreenCaptures = chromeResponse.ChromeScreenCaptures;

            // Codes seen through the tag manager are added first and without a duplicate check;
            // the first becomes the primary code only if none is set yet.
            if (chromeResponse.TagManagerGoogleAnalyticsCodes.HasItems())
            {
                foreach (var code in chromeResponse.TagManagerGoogleAnalyticsCodes)
                {
                    _results.GoogleAnalyticsCodes.Add(code);
                }

                if (_results.GoogleAnalyticsCode.IsNullOrEmpty())
                {
                    _results.GoogleAnalyticsCode = _results.GoogleAnalyticsCodes[0];
                }
            }

            // Runs before the link comparison below because it can set
            // JavaScriptRenderingFramework, which stops that comparison from overriding
            // JavaScriptRendering.
            ApplyTechnologies(chromeResponse);

            var responseHtml = chromeResponse.PageHtmlDocuments?.ResponseHtml;
            // Directives, the WordPress check, analytics codes and the raw link count all come
            // from the HTTP response HTML and are skipped when that HTML is empty.
            if (dom != null && responseHtml != null && responseHtml.Value.Length > 0)
            {
                CheckPageDirectives(dom, httpResponse);
                CheckForWordpress(dom);
                CollectGoogleAnalytics(responseHtml.Value);
                _results.ResponseHtmlLinks = CountInternalLinks(dom);
            }

            // Scripts come from the response DOM plus JavaScript network entries, so detection
            // still works when the DOM is null.
            var scriptList = CollectScriptUrls(dom, chromeResponse);
            CheckForShopify(scriptList);
            _results.IsHubspot = IsHubspot(chromeResponse, scriptList);
            // Runs even with a null DOM, in which case only HTTP header directives are checked.
            CheckRobotsDirectives(dom, httpResponse);

            var renderedHtml = chromeResponse.PageHtmlDocuments?.RenderedHtml;
            // The rendered DOM adds links, can still detect WordPress, and is searched for
            // analytics codes only if the response HTML yielded none.
            if (renderedDom != null && renderedHtml != null && renderedHtml.Value.Length > 0)
            {
                CheckForWordpress(renderedDom);
                _results.RenderedHtmlLinks = CountInternalLinks(renderedDom);
                if (_results.GoogleAnalyticsCode.IsNullOrEmpty())
                {
                    CollectGoogleAnalytics(renderedHtml.Value);
                }
            }

            if (_results.JavaScriptRenderingFramework.IsNullOrEmpty())
            {
                // Applies only when no framework was detected. It is true whenever the rendered
                // HTML has more internal links than the raw response. Example: 12 rendered against
                // 4 in the response gives true, while 4 against 4 gives false.
                _results.JavaScriptRendering =
                    (_results.RenderedHtmlLinks > 0 && _results.ResponseHtmlLinks == 0)
                    || _results.RenderedHtmlLinks > _results.ResponseHtmlLinks;
            }

            // Both counts must be positive, which avoids dividing by zero. Otherwise
            // RendereLinksDiff keeps its default.
            if (_results.RenderedHtmlLinks > 0 && _results.ResponseHtmlLinks > 0)
            {
                // This is the percentage change from response links to rendered links. Example: 15
                // rendered and 10 response give 150 - 100 = 50. Example: 7 and 8 give 87.5 - 100 =
                // -12.5, which rounds away from zero to -13.
                decimal diff = ((decimal)_results.RenderedHtmlLinks / (decimal)_results.ResponseHtmlLinks * 100) - 100;
                _results.RendereLinksDiff = Math.Round(diff, 0, MidpointRounding.AwayFromZero);
            }
        }

        private void ApplyTechnologies(ChromeSessionResponse chromeResponse)
        {
            if (!chromeResponse.Applications.HasItems())
            {
                return;
            }

            var category = new PreAuditAnalysisCategory { Name = "Technologies" };
            // Regroups the detected applications by category; every application in every category
            // becomes one item labelled with its category name.
            var urlApplications = WappalyzerClient.GetApplicationsForPreAudit(chromeResponse.Applications);
            var foundAnyTechnology = false;

            foreach(var wappalyzerCategory in urlApplications.Categories)
            {
                foreach (var application in wappalyzerCategory.Applications)
                {
                    foundAnyTechnology = true;
                    ApplyKnownApplication(application.Name);
                    category.Items.Add(new PreAuditAnalysisItem
                    {
                        Name = application.Name,
                        Label = wappalyzerCategory.Name,
                        Icon = application.Icon
                    });
                }
            }

            // An application listed under several categories adds its CMS name each time; this
            // collapses those repeats (ordinal comparison).
            _results.CmsPlatforms = _results.CmsPlatforms.Distinct(StringComparer.Ordinal).ToList();

            // The category is added only if at least one application was found, so empty category
            // groups add nothing.
            if (foundAnyTechnology)
            {
                _results.PreAuditAnalysis.Sections[0].Categories.Add(category);
            }
        }

        private void ApplyKnownApplication(string name)
        {
            // Framework names match case-insensitively and only the first one found is kept. The
            // early return keeps frameworks out of the CMS list.
            if (name.Equals("vue.js", StringComparison.OrdinalIgnoreCase)
                || name.Equals("react", StringComparison.OrdinalIgnoreCase)
                || name.Equals("angularjs", StringComparison.OrdinalIgnoreCase))
            {
                if (_results.JavaScriptRenderingFramework.IsNullOrEmpty())
                {
                    _results.JavaScriptRenderingFramework = name;
                    _results.JavaScriptRendering = true;
                }

                return;
            }

            // No return follows, so this case also reaches the CMS lookup below and adds
            // "Shopify".
            if (name.Equals("shopify", StringComparison.OrdinalIgnoreCase))
            {
                _results.IsShopify = true;
            }

            var cmsName = CmsPlatformName(name);
            if (cmsName.IsNotNullOrEmpty())
            {
                _results.CmsPlatforms.Add(cmsName);
            }
        }

        /// <summary>
        /// Maps a detected name to its display name, case-insensitively. "magento" is reported as
        /// "Magento 2", and any unlisted name returns null, so the caller adds nothing.
        /// </summary>
        private static string CmsPlatformName(string name)
        {
            if (name.Equals("shopify", StringComparison.OrdinalIgnoreCase)) return "Shopify";
            if (name.Equals("ghost", StringComparison.OrdinalIgnoreCase)) return "Ghost";
            if (name.Equals("wordpress", StringComparison.OrdinalIgnoreCase)) return "WordPress";
            if (name.Equals("woocommerce", StringComparison.OrdinalIgnoreCase)) return "WooCommerce";
            if (name.Equals("bigcommerce", StringComparison.OrdinalIgnoreCase)) return "BigCommerce";
            if (name.Equals("wix", StringComparison.OrdinalIgnoreCase)) return "Wix";
            if (name.Equals("magento", StringComparison.OrdinalIgnoreCase)) return "Magento 2";
            if (name.Equals("prestashop", StringComparison.OrdinalIgnoreCase)) return "PrestaShop";
            return null;
        }

        private void CheckForWebFirewall(IHttpWebResponseWrapper response)
        {
            // Provider flags are ORed into the stored value, so header-detected providers and the
            // Imperva flag set by DetectIncapsula accumulate. The display string is rebuilt from
            // the combined flags each time.
            var providers = CdnWafDetector.Detect(response.Headers);
            if (providers == CdnWafProvider.None)
            {
                return;
            }

            _results.CdnWafProviders |= providers;
            _results.IsWebFirewall = true;
            _results.WebFirewall = _results.CdnWafProviders.ToDisplayString();
        }

        private void DetectIncapsula(ChromeSessionResponse chromeResponse)
        {
            // Either signal is enough: a cookie whose name contains "incap" in any case, or the
            // resource marker text in the raw response HTML.
            var hasIncapsulaCookie = chromeResponse.Cookies?.Any(c => c.Name.Contains("incap", StringComparison.OrdinalIgnoreCase)) == true;

            var responseHtml = chromeResponse.PageHtmlDocuments?.ResponseHtml;
            var hasResourceIdentifier = responseHtml?.Length > 0
                && responseHtml.Value.Span.Contains("_Incapsula_Resource".AsSpan(), StringComparison.OrdinalIgnoreCase);

            if (!hasIncapsulaCookie && !hasResourceIdentifier)
            {
                return;
            }

            _results.IsIncapsula = true;
            _results.CdnWafProviders |= CdnWafProvider.Imperva;
            _results.IsWebFirewall = true;
            _results.WebFirewall = _results.CdnWafProviders.ToDisplayString();
        }

        private void DetectNtlm(IHttpWebResponseWrapper response)
        {
            // Substring match, so a header listing several schemes such as "Negotiate, NTLM" still
            // sets NTLM. The value is never cleared.
            var wwwAuthenticateHeader = response.GetResponseHeader("WWW-Authenticate");
            if (wwwAuthenticateHeader.IsNotNullOrEmpty() && wwwAuthenticateHeader.IndexOf("NTLM", StringComparison.OrdinalIgnoreCase) > -1)
            {
                _results.HttpAuthType = HttpAuthType.Ntlm;
            }
        }

        private void CheckPageDirectives(IQueryableHtmlDocument dom, IHttpWebResponseWrapper httpResponse)
        {
            // The parsed results are rented from a pool and returned in the finally block, so
            // nothing may keep a reference to them afterwards. ApplyCanonicalResults copies what
            // it needs before that.
            var parsedUris = ParsePageUris(dom, httpResponse);

            try
            {
                _results.HreflangFound = parsedUris.HreflangUris.Count > 0;
                _results.AmpFound = parsedUris.AmpHtmlUris.Count > 0;
                ApplyCanonicalResults(parsedUris);
            }
            finally
            {
                ObjectPoolRegistry.UriParserResultsPool.Return(parsedUris);
            }
        }

        private UriParserResults ParsePageUris(IQueryableHtmlDocument dom, IHttpWebResponseWrapper httpResponse)
        {
            // External and subdomain links are excluded, so only same-site canonicals, hreflang
            // and AMP links are considered.
            var queryStringManager = new HtmlLinkParserOptions(_uriCache)
            {
                Logger = _logger,
                HtmlLinkLocationSettings = new HtmlLinkLocationSettings(_config),
                IncludeLinkLocation = false,
                IncludeExternalLinks = false,
                IncludeSubdomainLinks = false
            };

            var uriParser = new Dalrotix.Core.Uris.UriParser(
                new UriParserConfiguration { IncludeCanonicals = true, IncludeHreflang = true, IncludeAmp = true },
                new HtmlLinkParser(queryStringManager),
                _uriCache,
                _logger);

            // The same DOM is passed as both the rendered and the response document, and the start
            // URL serves as base for resolving relative links.
            return uriParser.Parse(new UriParserOptions
            {
                HtmlRenderedJavaScript = true,
                IncludeAnchors = true,
                Uri = _uri,
                BaseUri = _uri,
                RenderedDom = dom,
                ResponseDom = dom,
                HttpHeaders = httpResponse.Headers,
                IncludeAnchorBookmarks = true
            });
        }

        private void ApplyCanonicalResults(UriParserResults parsedUris)
        {
            // Header canonicals are listed before HTML canonicals, so the first differing one
            // below prefers the header.
            var canonicalUris = new List<ParsedUri>();
            canonicalUris.AddRange(parsedUris.HttpHeaderCanonicalUris);
            canonicalUris.AddRange(parsedUris.ResponseCanonicalUris);
            _results.CanonicalFound = canonicalUris.Count > 0;

            if (!_results.CanonicalFound)
            {
                // Reset explicitly so the flag is false whenever no canonical exists.
                _results.CanonicalToDifferentUrl = false;
                return;
            }

            // The hash is made as the parsed canonical hashes are, so the two can be compared.
            var urlHash = _uri.UriHash();
            // The flag is true if any canonical points elsewhere, even when another one matches
            // the start URL.
            _results.CanonicalToDifferentUrl = canonicalUris.Any(c => c.UriHash != urlHash);

            var canonical = canonicalUris.FirstOrDefault(c => c.UriHash != urlHash)
                ?? canonicalUris.FirstOrDefault();
            // CanonicalUrl is set only when a differing canonical exists; when every canonical
            // matches the start URL it is left unset.
            if (canonical != null && _results.CanonicalToDifferentUrl)
            {
                _results.CanonicalUrl = canonical.UriEntry.OriginalUrl;
            }
        }

        private void CheckRobotsDirectives(IQueryableHtmlDocument dom, IHttpWebResponseWrapper httpResponse)
        {
            int noIndexFound = 0;
            int nofollowFound = 0;

            if (dom != null)
            {
                // The 'i' flag makes the robots name match case-insensitively; only meta tags
                // inside head are read.
                var metaElements = dom.QuerySelectorAll("head meta[name='robots' i]");
                foreach (var meta in metaElements)
                {
                    var content = meta.GetAttribute("content");
                    if (string.IsNullOrEmpty(content))
                    {
                        continue;
                    }

                    // Substring tests in any case, where "none" also counts as noindex. Example:
                    // content "NONE" sets noindex but not nofollow, while "noindex, nofollow" sets
                    // both.
                    if (content.IndexOf("noindex", StringComparison.OrdinalIgnoreCase) > -1
                        || content.IndexOf("none", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        noIndexFound++;
                    }

                    if (content.IndexOf("nofollow", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        nofollowFound++;
                    }
                }
            }

            // The header checks use the "*" user agent, and a null result counts as not found.
            bool? headerNoindex = Dalrotix.Core.Robots.RobotsAnalyzer.HasHttpNoindex(httpResponse, "*");
            if (headerNoindex == true)
            {
                noIndexFound++;
            }

            bool? headerNofollow = Dalrotix.Core.Robots.RobotsAnalyzer.HasHttpNofollow(httpResponse, "*");
            if (headerNofollow == true)
            {
                nofollowFound++;
            }

            _results.NoIndex = noIndexFound > 0;
            _results.Nofollow = nofollowFound > 0;

            if (!_results.Nofollow && !_results.NoIndex)
            {
                return;
            }

            // The category is added only when a directive exists, with nofollow listed before
            // noindex.
            var category = new PreAuditAnalysisCategory { Name = "Robots Directives" };
            if (_results.Nofollow)
            {
                category.Items.Add(new PreAuditAnalysisItem { Name = "Nofollow on Start URL" });
            }
            if (_results.NoIndex)
            {
                category.Items.Add(new PreAuditAnalysisItem { Name = "Noindex on Start URL" });
            }
            _results.PreAuditAnalysis.Sections[0].Categories.Add(category);

            // The warning names only nofollow; a noindex-only page gets an empty warning.
            _results.RobotsDirectivesWarning = _results.Nofollow ? "Nofollow" : string.Empty;
        }

        private void CheckForShopify(List<string> scriptList)
        {
            // Skips the check when technology detection already flagged the store, so "Shopify" is
            // not added to CmsPlatforms a second time.
            if (_results.IsShopify)
            {
                return;
            }

            // Any script URL containing "shopify" in any case marks the site, whether the script
            // came from the DOM or from the network entries.
            _results.IsShopify = scriptList.Any(a => a.IndexOf("shopify", StringComparison.OrdinalIgnoreCase) > -1);
            if (_results.IsShopify)
            {
                _results.CmsPlatforms.Add("Shopify");
            }
        }

        private void CheckForWordpress(IQueryableHtmlDocument dom)
        {
            // Called for both the response and rendered DOM; once the first call succeeds, the
            // second is skipped.
            if (_results.IsWordpress)
            {
                return;
            }

            var generator = dom.MetaByName("generator");
            var content = generator?.GetAttribute("content");

            if (content.IsNullOrEmpty())
            {
                return;
            }

            // Only the generator meta tag is read, matched case-insensitively anywhere in its
            // content.
            _results.IsWordpress = content.IndexOf("wordpress", StringComparison.OrdinalIgnoreCase) > -1;
            if (_results.IsWordpress)
            {
                _results.CmsPlatforms.Add("WordPress");
            }
        }

        /// <summary>
        /// Every matching anchor counts, including repeated links to the same page.
        /// </summary>
        private int CountInternalLinks(IQueryableHtmlDocument dom)
        {
            int links = 0;

            // Relative hrefs resolve against the start URL and so count as internal. Example:
            // "/about" is internal, while a link to another subdomain or another port has a
            // different authority and is not counted.
            foreach (var htmlLink in dom.QuerySelectorAll("a[href]"))
            {
                if (IsInternalLink(htmlLink))
                {
                    links++;
                }
            }

            return links;
        }

        private void CollectGoogleAnalytics(ReadOnlyMemory<char> html)
        {
            var span = html.Span;

            // Matches are found on the span without building a string for the whole document; a
            // string is allocated only for each matched code.
            foreach (ValueMatch match in GoogleAnalyticsCode.EnumerateMatches(span))
            {
                var code = span.Slice(match.Index, match.Length).ToString();

                // The first code ever found becomes the primary code. Later matches are only
                // appended, skipping ones already collected.
                if (_results.GoogleAnalyticsCode.IsNullOrEmpty())
                {
                    _results.GoogleAnalyticsCode = code;
                }

                if (!_results.GoogleAnalyticsCodes.Contains(code))
                {
                    _results.GoogleAnalyticsCodes.Add(code);
                }
            }
        }

        private static List<string> CollectScriptUrls(IQueryableHtmlDocument dom, ChromeSessionResponse chromeResponse)
        {
            var list = new List<string>();

            if (dom != null)
            {
                // DOM src values are kept exactly as written, relative ones included. A value is
                // skipped when a case-insensitive duplicate is already in the list.
                foreach (var script in dom.QuerySelectorAll("script[src]"))
                {
                    var src = script.GetAttribute("src");
                    if (src.IsNotNullOrEmpty() && !list.Contains(src, StringComparer.OrdinalIgnoreCase))
                    {
                        list.Add(src);
                    }
                }
            }

            if (chromeResponse.Entries == null)
            {
                return list;
            }

            // Network entries add every JavaScript request URL not already listed, so scripts
            // injected at run time are also checked.
            foreach (var entry in chromeResponse.Entries)
            {
                var item = entry.Value;
                if (item == null || !IsJavaScriptMimeType(item.MimeType))
                {
                    continue;
                }

                var url = item.OriginalRequestUrl;
                if (url.IsNotNullOrEmpty() && !list.Contains(url, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(url);
                }
            }

            return list;
        }

        internal static bool IsJavaScriptMimeType(string mimeType)
        {
            if (string.IsNullOrEmpty(mimeType))
            {
                return false;
            }

            // Substring test in any case. Example: "application/javascript" and "text/ecmascript"
            // both qualify, while null or empty never does.
            return mimeType.Contains("javascript", StringComparison.OrdinalIgnoreCase)
                   || mimeType.Contains("ecmascript", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsInternalLink(IElement link)
        {
            var href = link.GetAttribute("href");
            if (string.IsNullOrEmpty(href))
            {
                return false;
            }

            (bool valid, Uri uri) = UriHelper.TryCreate(_uri, href, httpOnly: false);
            // An href that cannot be turned into a URI counts as external.
            if (!valid)
            {
                return false;
            }

            // Authority includes the port, so "example.com:8080" and "example.com" do not match.
            // Host case is ignored.
            return string.Equals(_uri.Authority, uri.Authority, StringComparison.OrdinalIgnoreCase);
        }

        private void FillDomainInformation()
        {
            try
            {
                // Host and scheme are set before the TLD lookup, so they survive if the lookup
                // throws.
                _results.Domain = _uri.Host;
                _results.Protocol = _uri.Scheme;

                var tldLookup = new TldLookup(_logger);
                _results.Tld = tldLookup.Lookup(_uri);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occurred getting domain information for {Url}", _uri.AbsoluteUri);
            }
        }

        private void FillIpAddresses()
        {
            // Created before the lookup, so the list is never null; a DNS failure leaves it empty
            // and is logged only as a warning.
            _results.IpAddresses = new List<string>();

            try
            {
                var ipHostEntry = Dns.GetHostEntry(_uri.Host);
                foreach (var address in ipHostEntry.AddressList)
                {
                    _results.IpAddresses.Add(address.ToString());
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "An error occurred getting IP Addresses for {Host}", _uri.Host);
            }
        }

        private void AddAnalysisCategories()
        {
            // Only an exact, case-sensitive "OK" gets the summary; errors and redirects keep just
            // the categories added earlier.
            if (!string.Equals(_results.Status, "OK", StringComparison.Ordinal))
            {
                return;
            }

            // Appended after any Technologies and Robots Directives categories, in the fixed order
            // AMP, Hreflang, Links and JavaScript Rendering.
            var ampCategory = new PreAuditAnalysisCategory { Name = "AMP" };
            ampCategory.Items.Add(new PreAuditAnalysisItem { Name = _results.AmpFound ? "Found" : "Not Found" });
            _results.PreAuditAnalysis.Sections[0].Categories.Add(ampCategory);

            var hreflangCategory = new PreAuditAnalysisCategory { Name = "Hreflang" };
            hreflangCategory.Items.Add(new PreAuditAnalysisItem { Name = _results.HreflangFound ? "Found" : "Not Found" });
            _results.PreAuditAnalysis.Sections[0].Categories.Add(hreflangCategory);

            var linksCategory = new PreAuditAnalysisCategory { Name = "Links" };
            linksCategory.Items.Add(new PreAuditAnalysisItem { Name = $"{_results.ResponseHtmlLinks} found in HTTP Response HTML" });
            linksCategory.Items.Add(new PreAuditAnalysisItem { Name = $"{_results.RenderedHtmlLinks} found in JavaScript rendered HTML" });
            _results.PreAuditAnalysis.Sections[0].Categories.Add(linksCategory);

            var jsCategory = new PreAuditAnalysisCategory { Name = "JavaScript Rendering" };
            jsCategory.Items.Add(new PreAuditAnalysisItem { Name = _results.JavaScriptRendering ? "Yes" : "No" });
            _results.PreAuditAnalysis.Sections[0].Categories.Add(jsCategory);

            // The firewall category is added only when a CDN or WAF was detected, listing the
            // combined provider names.
            if (_results.IsWebFirewall)
            {
                var wfCategory = new PreAuditAnalysisCategory { Name = "CDN / WAF" };
                wfCategory.Items.Add(new PreAuditAnalysisItem { Name = _results.WebFirewall });
                wfCategory.Items.Add(new PreAuditAnalysisItem { Name = "Ensure your IP address is whitelisted to avoid 403/429 errors" });
                _results.PreAuditAnalysis.Sections[0].Categories.Add(wfCategory);
            }
        }

        internal static bool IsHubspot(ChromeSessionResponse chromeSessionResponse, List<string> scriptList)
        {
            // A cookie whose name starts with "_hs" (case-sensitive) is enough to return true
            // before any script is checked.
            if (chromeSessionResponse.Cookies.HasItems()
                && chromeSessionResponse.Cookies.Any(c => c.Name.StartsWith("_hs", StringComparison.Ordinal)))
            {
                return true;
            }

            if (!scriptList.HasItems())
            {
                return false;
            }

            // Otherwise the first script URL containing any listed domain, in any case, returns
            // true; a null or empty script list returns false.
            foreach (var item in scriptList)
            {
                if (item.IndexOf("hs-analytics.net", StringComparison.OrdinalIgnoreCase) > -1) return true;
                if (item.IndexOf("hs-scripts.com", StringComparison.OrdinalIgnoreCase) > -1) return true;
                if (item.IndexOf("hubspot.com", StringComparison.OrdinalIgnoreCase) > -1) return true;
                if (item.IndexOf("hscta.net", StringComparison.OrdinalIgnoreCase) > -1) return true;
                if (item.IndexOf("hsforms.net", StringComparison.OrdinalIgnoreCase) > -1) return true;
                if (item.IndexOf("hscollectedforms.net", StringComparison.OrdinalIgnoreCase) > -1) return true;
                if (item.IndexOf("hsleadflows.net", StringComparison.OrdinalIgnoreCase) > -1) return true;
            }

            return false;
        }
    }
}
