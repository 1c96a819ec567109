/*
 * Gathers what Chrome captures while loading one page and turns the raw navigation timings into
 * filtered per-request entries and page-level metrics. Browser callbacks feed it through the Add
 * methods, and each of them returns quietly once the object is disposed. BuildStartUrlEntryItem
 * and CombineRequestsAndResponses then read NavigationResponse.Timings: the first picks the page's
 * own document record, and the second builds Entries keyed by request ID. CalculateUnusedJs and
 * CalculateUnusedCss need those Entries and the coverage lists set by AddScriptCoverage and
 * AddCssRuleUsage. They combine coverage ranges with parsed sources to work out wasted bytes per
 * file and per page, and the CSS pass also counts @font-face rules by their font-display value.
 * URL classification throughout goes through the shared UriCache and the CDN decision maker.
 */
using Dalrotix.Common.Extensions.Collections;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using PuppeteerSharp;
using PuppeteerSharp.PageCoverage;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Axe;
using Dalrotix.Core.Chrome.Cdp;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Html;
using Dalrotix.Core.JavaScriptSnippets;
using Dalrotix.Core.Lighthouse.Capture;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Chrome
{
    public sealed partial class ChromeSessionResponse : IDisposable
    {
        /// <summary>
        /// Shared parser that returns a success flag (Item1) and a UriEntry (Item2); the filters
        /// below read that entry's IsInternal, IsSubdomain and Exclude flags and set Exclude.
        /// </summary>
        private readonly UriCache _uriCache;
        private readonly IWebsiteAuditorConfiguration _config;
        /// <summary>
        /// Consulted by IsFirstPartyCdn only for hosts that are neither internal nor a subdomain of
        /// the page.
        /// </summary>
        private readonly CdnHostDecisionMaker _cdnHostDecisionMaker;
        private readonly ILogger _logger;
        /// <summary>
        /// Run-once guard for CombineRequestsAndResponses. It is set only after Timings are known
        /// to exist, so an early call made before any timings arrive can be repeated later.
        /// </summary>
        private bool _combineRequestsAndResponsesExecuted;
        /// <summary>
        /// The page URL as first given. It is compared with timing URLs alongside _encodedUrl,
        /// which holds the parsed Uri.AbsoluteUri form, so either spelling of the page address can
        /// match.
        /// </summary>
        private readonly string _url;
        /// <summary>
        /// Checked by every Add method and by Dispose itself, so calls after disposal do nothing
        /// and a second Dispose is harmless.
        /// </summary>
        private bool _isDisposed;
        private readonly string _encodedUrl;
        /// <summary>
        /// Timeout used by the three generated font regexes. A match that runs longer throws
        /// RegexMatchTimeoutException, which the try blocks in CalculateUnusedCss and
        /// CheckFontDisplayOfUncovered catch and log.
        /// </summary>
        private const int RegexTimeoutMilliseconds = 500;

        /// <summary>
        /// These span properties wrap string literals, so each comparison against them allocates
        /// nothing.
        /// </summary>
        private static ReadOnlySpan<char> GoogleTagManagerIdSequence => "gtm.js?id=GTM-".AsSpan();
        private static ReadOnlySpan<char> GetChars => "GET".AsSpan();
        private static ReadOnlySpan<char> DocumentChars => "Document".AsSpan();
        private static ReadOnlySpan<char> PixelChars => "pixel".AsSpan();
        private static ReadOnlySpan<char> WebChars => "web".AsSpan();
        private static ReadOnlySpan<char> GoogleAnalyticsUrlChars =>
            "https://www.google-analytics.com/r/collect".AsSpan();

        public WebException WebException { get; set; }
        public NavigationResponse NavigationResponse { get; set; }
        public WindowPerformance WindowPerformance { get; set; }
        public Exception Exception { get; set; }
        /// <summary>
        /// When this list is non-empty, CombineRequestsAndResponses keeps an image request only if
        /// its URL ends with the Src of some image in it.
        /// </summary>
        public List<ChromeImage> Images { get; private set; }
        public int? MaxNodeDepth { get; set; }
        public int? MaxNodeWidth { get; set; }
        public bool? TapTargetsTooSmall { get; set; }
        public bool? ContentSizesToViewport { get; set; }
        public int? SmallestFontSize { get; set; }
        public List<string> Exceptions { get; private set; }
        public PageHtmlDocuments PageHtmlDocuments { get; set; }
        public int JavaScriptErrorCount { get; set; }
        public int ConsoleMessageCount { get; set; }
        public int LogErrorCount { get; set; }
        public int LogWarningCount { get; set; }
        public int LogInfoCount { get; set; }
        public int LogVerboseCount { get; set; }
        public decimal? TaskDuration { get; set; }
        public decimal? ScriptDuration { get; set; }
        public int? NodeCount { get; set; }
        public int? UnsizedImageCount { get; set; }
        public decimal NavigationStartTimeStamp { get; set; }
        public double WastedCssLength { get; set; }
        public double WastedCssPercentage { get; set; }
        public double WastedJsLength { get; set; }
        public double WastedJsPercentage { get; set; }
        public double TimeToFirstByte { get; set; }
        public double LargestContentfulPaint { get; set; }
        public double CumulativeLayoutShiftScore { get; set; }
        public double TimeToInteractive { get; set; }
        public double FirstContentfulPaint { get; set; }
        public double LastLongTaskStartTime { get; set; }
        public double TotalBlockingTime { get; set; }
        public PerformanceInsightsCapture PerformanceInsights { get; set; }
        public EntryItem UrlEntry { get; set; }
        public CookieParam[] Cookies { get; set; }
        public List<string> JavaScriptErrors { get; set; } = new List<string>();
        public List<ConsoleMessage> ConsoleMessages { get; set; } = new List<ConsoleMessage>();
        public List<Dalrotix.Core.Wappalyzer.WappalyzerApplication> Applications { get; set; }
        public ChromeScreenCaptures ChromeScreenCaptures { get; set; }
        public AxeResult AxeResults { get; set; }
        public AxeStatus AxeStatus { get; set; }
        public AccessibilityTelemetry AccessibilityTelemetry { get; set; }
        public List<JavaScriptSnippetResult> JavaScriptSnippetResults { get; set; }
        public List<ChromeCoverageEntry> CssRuleUsage { get; set; }
        public List<ChromeCoverageEntry> ScriptCoverage { get; set; }
        public List<string> TagManagerGoogleAnalyticsCodes { get; set; }
        public bool? IsAmpValid { get; set; }
        public int AmpErrors { get; set; }
        /// <summary>
        /// CombineRequestsAndResponses fills this with one EntryItem per kept request, keyed by
        /// request ID under ordinal comparison. Both unused-code passes and the font-display check
        /// walk its values.
        /// </summary>
        public Dictionary<string, EntryItem> Entries { get; private set; }
        public Uri Uri { get; set; }
        public ChromeFrame Frame { get; set; }
        public bool TimedOut { get; set; }
        public string TraceFilePath { get; set; }
        public string CpuProfileFilePath { get; set; }
        /// <summary>
        /// Set by AddRedirect together with RedirectedResponse.
        /// </summary>
        public int RequestRedirectedStatusCode { get; set; }
        public Response RedirectedResponse { get; set; }
        /// <summary>
        /// Set by BuildStartUrlEntryItem when the page's document record carries a redirect whose
        /// target parses; IsClientSideRedirect reads it.
        /// </summary>
        public RedirectType RedirectType { get; set; }
        public List<Request> Requests { get; private set; }
        public List<Response> Responses { get; private set; }

        /// <summary>
        /// Lists that the Add methods append to are created here or in property initializers, so
        /// they are non-null until Dispose. CssRuleUsage and ScriptCoverage stay null until
        /// coverage arrives.
        /// </summary>
        public ChromeSessionResponse(UriCache uriCache, string url, IWebsiteAuditorConfiguration config,
            CdnHostDecisionMaker cdnHostDecisionMaker, ILogger logger)
        {
            _uriCache = uriCache;
            // Item2 is the UriEntry whose OriginalUrl and AbsoluteUri later let
            // GetDocumentNetworkRequestRecord recognise the document timing.
            var result = uriCache.TryParse(url);
            var uriEntry = result.Item2;

            _url = uriEntry.OriginalUrl;
            _encodedUrl = uriEntry.Uri.AbsoluteUri;
            Uri = uriEntry.Uri;
            _config = config;
            _cdnHostDecisionMaker = cdnHostDecisionMaker;
            // ForContext tags every log event from this object with its type as the source
            // context.
            _logger = logger.ForContext(GetType());
            Requests = new List<Request>();
            Responses = new List<Response>();
            TagManagerGoogleAnalyticsCodes = new List<string>();
            ChromeScreenCaptures = new ChromeScreenCaptures();
            Entries = new Dictionary<string, EntryItem>(StringComparer.Ordinal);
            Applications = new List<Dalrotix.Core.Wappalyzer.WappalyzerApplication>();
            Images = new List<ChromeImage>();
            Exceptions = new List<string>();
            JavaScriptSnippetResults = new List<JavaScriptSnippetResult>();
            // The HTML parser options come from configuration; the documents object gets the same
            // logger and a repeated-event log built from that config.
            var pageHtmlDocOptions = PageHtmlDocuments.GetHtmlParserOptions(config);
            PageHtmlDocuments =
                new PageHtmlDocuments(logger, pageHtmlDocOptions, RepeatedEventLog.For(config));
        }

        /// <summary>
        /// The finalizer only marks the object disposed. Dropping references belongs to the
        /// explicit Dispose path.
        /// </summary>
        ~ChromeSessionResponse()
        {
            Dispose(false);
        }

        /// <summary>
        /// With isDisposing true, this drops the page HTML and clears and nulls the request, entry,
        /// coverage and result collections, so their contents can be collected even while this
        /// object is still referenced. Later Add calls see _isDisposed and return before touching
        /// them.
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            if (_isDisposed)
                return;

            if (isDisposing)
            {
                PageHtmlDocuments = null;
                Requests?.Clear();
                Requests = null;
                Responses?.Clear();
                Responses = null;
                Entries?.Clear();
                Entries = null;
                Exceptions?.Clear();
                Exceptions = null;
                Cookies = null;
                CssRuleUsage?.Clear();
                CssRuleUsage = null;
                ScriptCoverage?.Clear();
                ScriptCoverage = null;
                Applications?.Clear();
                Applications = null;
                TagManagerGoogleAnalyticsCodes?.Clear();
                TagManagerGoogleAnalyticsCodes = null;
                JavaScriptSnippetResults?.Clear();
                JavaScriptSnippetResults = null;
            }

            _isDisposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already done the cleanup, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Marks the captured request with the same ID as a redirect and copies the redirect's
        /// request headers onto it. The status code and a Response wrapper are stored even when no
        /// request with that ID exists.
        /// </summary>
        public void AddRedirect(int statusCode, IResponse redirectResponse)
        {
            if (_isDisposed)
                return;

            // Request IDs are compared ordinally, and the first match wins.
            var existingRequest = Requests.FirstOrDefault(r =>
                string.Equals(r.RequestId, redirectResponse.Request.Id, StringComparison.Ordinal));

            if (existingRequest != null)
            {
                existingRequest.Headers = redirectResponse.Request.Headers;
                existingRequest.IsRedirect = true;
            }

            RequestRedirectedStatusCode = statusCode;
            RedirectedResponse = new Response(redirectResponse);
        }

        /// <summary>
        /// Returns null when no document record matches the page URL.
        /// </summary>
        public string FirstResponseUrl()
        {
            return GetDocumentNetworkRequestRecord()?.Url;
        }

        /// <summary>
        /// Searches the navigation timings for the GET Document record whose URL equals the page
        /// URL, in either its original or its absolute form, allowing one trailing-slash
        /// difference. It returns the first match, or null when timings are missing, empty or
        /// unmatched.
        /// </summary>
        public NetworkRequestRecord GetDocumentNetworkRequestRecord()
        {
            if (NavigationResponse?.Timings == null || NavigationResponse.Timings.Count == 0)
                return null;

            NetworkRequestRecord result = null;
            var url = _url.AsSpan();
            var encodedUrl = _encodedUrl.AsSpan();
            foreach (var it in NavigationResponse.Timings)
            {
                // Only GET requests of type Document can be the page itself; both of these tests
                // ignore case.
                if (!DocumentChars.Equals(it.ResourceType.AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    !GetChars.Equals(it.Method.AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrEmpty(it.Url))
                    continue;

                var itemUrl = it.Url.AsSpan();
                if (itemUrl.IsEmpty)
                {
                    continue;
                }

                if (itemUrl.Equals(url, StringComparison.InvariantCulture) ||
                    itemUrl.Equals(encodedUrl, StringComparison.InvariantCulture))
                {
                    result = it;
                    break;
                }

                if (!url.EndsWith('/') && itemUrl.EndsWith('/'))
                {
                    var itemUrlWithoutTrailingSlash = itemUrl.TrimEnd('/');
                    if (itemUrlWithoutTrailingSlash.Equals(url, StringComparison.InvariantCulture) ||
                        itemUrlWithoutTrailingSlash.Equals(encodedUrl, StringComparison.InvariantCulture))
                    {
                        result = it;
                        break;
                    }
                }

                if (url.EndsWith('/') && !itemUrl.EndsWith('/') && url.Length == itemUrl.Length + 1)
                {
                    var adjustedItemUrl = (itemUrl.ToString() + "/").AsSpan();
                    if (adjustedItemUrl.Equals(url, StringComparison.InvariantCulture) ||
                        adjustedItemUrl.Equals(encodedUrl, StringComparison.InvariantCulture))
                    {
                        result = it;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Sets UrlEntry from the page's document record. A single timing is taken as is, whatever
        /// its type or method, while several are searched by GetDocumentNetworkRequestRecord.
        /// Missing timings, no match or a failed parse log a warning and leave UrlEntry unchanged,
        /// and any exception is logged rather than thrown.
        /// </summary>
        public void BuildStartUrlEntryItem()
        {
            NetworkRequestRecord navigationResponseTiming = null;

            try
            {
                if (NavigationResponse?.Timings == null)
                {
                    _logger.Warning("NavigationResponse?.Timings is null for {Url}", _url);
                    return;
                }

                var timingsCount = NavigationResponse.Timings.Count;

                if (timingsCount == 1)
                {
                    navigationResponseTiming = NavigationResponse.Timings.FirstOrDefault();
                }
                else if (timingsCount > 1)
                {
                    navigationResponseTiming = GetDocumentNetworkRequestRecord();
                }

                if (navigationResponseTiming == null)
                {
                    _logger.Warning("navigationResponseTiming was null for {Url}", _url);
                    return;
                }

                // Parsed as ParsedUrl relative to the page Uri. The Item2 entry becomes the basis
                // of the EntryItem.
                var uriParseResult = _uriCache.TryParse(UriType.ParsedUrl, Uri, navigationResponseTiming.Url);
                var successful = uriParseResult.Item1;
                var result = uriParseResult.Item2;

                if (!successful)
                {
                    _logger.Warning("_uriCache.TryParse was not successful for {Url}", _url);
                    return;
                }

                var resourceType = ParseResourceType(navigationResponseTiming.ResourceType);
                var urlEntry = CreateEntryItem(navigationResponseTiming, resourceType, result);
                UrlEntry = urlEntry;

                // CreateEntryItem has already marked the redirect. This step re-parses the target
                // as a Resource and, on success, sets the page-level RedirectType and replaces
                // RedirectToUrl with the parsed original URL.
                if (navigationResponseTiming.RedirectType.HasValue)
                {
                    var redirectUriParseResult = _uriCache.TryParse(UriType.Resource, Uri, navigationResponseTiming.RedirectUrl);
                    var redirectSuccessful = redirectUriParseResult.Item1;
                    var redirectResult = redirectUriParseResult.Item2;

                    if (redirectSuccessful)
                    {
                        urlEntry.IsRedirect = true;
                        urlEntry.RedirectToUrl = navigationResponseTiming.RedirectUrl;
                        // urlEntry and UrlEntry refer to the same object here, so both sets of
                        // assignments land on one entry.
                        UrlEntry.IsRedirect = true;
                        RedirectType = navigationResponseTiming.RedirectType.Value;
                        UrlEntry.RedirectToUrl = redirectResult.OriginalUrl;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warning(e, "Failed for {Url}", _url);
            }
        }

        /// <summary>
        /// Turns each navigation timing into an EntryItem in Entries after a chain of filters. Each
        /// rejection of a parsed URL sets its Exclude flag, so the UriEntry carries that verdict,
        /// and URLs already marked excluded are skipped. A failure in one record is logged and the
        /// loop moves on to the next.
        /// </summary>
        public void CombineRequestsAndResponses()
        {
            if (_combineRequestsAndResponsesExecuted)
                return;

            if (NavigationResponse?.Timings == null)
            {
                _logger.Warning("NavigationResponse.Timings is null, returning early");
                return;
            }

            _combineRequestsAndResponsesExecuted = true;

            // Cache images check once before the loop
            bool hasImages = Images != null && Images.Count > 0;

            foreach (var record in NavigationResponse.Timings)
            {
                try
                {
                    // Skip records without valid URLs early
                    if (string.IsNullOrEmpty(record.Url) || string.IsNullOrEmpty(record.Method) ||
                        !GetChars.Equals(record.Method.AsSpan(), StringComparison.OrdinalIgnoreCase))
                        continue;

                    // When request IDs repeat, the first record with that ID is kept.
                    var requestId = record.RequestId;
                    if (Entries.ContainsKey(requestId))
                        continue;

                    if (record.IsBlockedByCrawler)
                        continue;

                    // The URI type defaults to Link. Images that Chrome reports as Other, and any
                    // CSS, image or JavaScript MIME type, are parsed as Resource instead.
                    var uriType = UriType.Link;
                    var resourceType = ParseResourceType(record.ResourceType);

                    if (resourceType == ResourceType.Other && record.IsImage)
                    {
                        resourceType = ResourceType.Image;
                        uriType = UriType.Resource;
                    }

                    if (!string.IsNullOrEmpty(record.MimeType))
                    {
                        var mimeTypeSpan = record.MimeType.AsSpan();
                        if (mimeTypeSpan.StartsWith("text/css".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                            mimeTypeSpan.StartsWith("image/".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                            mimeTypeSpan.Contains("javascript".AsSpan(), StringComparison.OrdinalIgnoreCase))
                        {
                            uriType = UriType.Resource;
                        }
                    }

                    var uriParseOperationResult = _uriCache.TryParse(uriType, Uri, record.Url);
                    var successful = uriParseOperationResult.Item1;
                    var requestUriEntry = uriParseOperationResult.Item2;

                    if (!successful || requestUriEntry == null || requestUriEntry.Exclude)
                        continue;

                    // A document with no response headers, and every media request, is marked
                    // excluded and skipped.
                    if (resourceType == ResourceType.Document && record.ResponseHeaders == null)
                    {
                        requestUriEntry.Exclude = true;
                        continue;
                    }

                    if (resourceType == ResourceType.Media)
                    {
                        requestUriEntry.Exclude = true;
                        continue;
                    }

                    // Cache span once for all URL checks
                    var urlSpan = record.Url.AsSpan();
                    // Google Analytics collect hits are searched for UA- codes before the resource
                    // filter, so codes are gathered even when ResourceAnalysis is off. Example: a
                    // query holding UA-123-4 adds that string once, and later duplicates are
                    // ignored by ordinal comparison.
                    if (resourceType == ResourceType.Image || resourceType == ResourceType.Script)
                    {
                        if (urlSpan.StartsWith(GoogleAnalyticsUrlChars, StringComparison.OrdinalIgnoreCase))
                        {
                            var codes = GoogleAnalyticsCode.Matches(requestUriEntry.Uri.PathAndQuery);
                            if (codes.Count > 0)
                            {
                                for (int i = 0; i < codes.Count; i++)
                                {
                                    var match = codes[i];
                                    if (!TagManagerGoogleAnalyticsCodes.Contains(match.Value, StringComparer.Ordinal))
                                    {
                                        TagManagerGoogleAnalyticsCodes.Add(match.Value);
                                    }
                                }
                            }
                        }
                    }

                    // With ResourceAnalysis off, only documents get past this point.
                    if (!_config.ResourceAnalysis && resourceType != ResourceType.Document)
                    {
                        requestUriEntry.Exclude = true;
                        continue;
                    }

                    // before we potentially exclude a URL we don't want to exclude (because it's internal, non-subdomain)
                    // but not before we've done the work of checking if it's 3p (if it's internal, non subdomain we never do this work)
                    if (!requestUriEntry.IsInternal && !requestUriEntry.IsSubdomain &&
                        _config.BlockThirdPartyTrackingScripts &&
                        ShouldExcludeThirdPartyRequests(record, requestUriEntry))
                    {
                        requestUriEntry.Exclude = true;
                        continue;
                    }

                    // these SHOULD have been caught by the 3p detection above, based on "Initiator", but for some
                    // odd reason neither of those tests are definitive, so we do the URL test as well :(
                    if (!requestUriEntry.IsInternal && urlSpan.Contains(PixelChars, StringComparison.OrdinalIgnoreCase) ||
                        urlSpan.Contains(WebChars, StringComparison.OrdinalIgnoreCase) &&
                        urlSpan.Contains(PixelChars, StringComparison.OrdinalIgnoreCase))
                    {
                        requestUriEntry.Exclude = true;
                        continue;
                    }

                    // When the page reported images, an image request is kept only if its original
                    // or absolute URL ends with some non-empty Src, ignoring case. When no images
                    // were reported, every image passes this test.
                    if (hasImages && resourceType == ResourceType.Image && !Images.Exists(i =>
                            !string.IsNullOrEmpty(i.Src) && (requestUriEntry.OriginalUrl.EndsWith(i.Src, StringComparison.OrdinalIgnoreCase) ||
                                                          requestUriEntry.Uri.AbsoluteUri.EndsWith(i.Src, StringComparison.OrdinalIgnoreCase))))
                    {
                        requestUriEntry.Exclude = true;
                        continue;
                    }

                    var item = CreateEntryItem(record, resourceType, requestUriEntry);
                    Entries.Add(requestId, item);
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Error in NavigationResponse.Timings loop");
                }
            }

            // Runs after the loop so the join sees the complete set of entries.
            if (_config.PerformanceInsightsEnabled)
                ResourceTimingJoin.Apply(WindowPerformance, Entries);
        }

        /// <summary>
        /// Copies timing, size and URL classification into a new EntryItem. Missing sizes become 0,
        /// and a status code, when present, is cast to HttpStatusCode.
        /// </summary>
        private EntryItem CreateEntryItem(NetworkRequestRecord navigationResponseTiming, ResourceType resourceType, UriEntry requestUriEntry)
        {
            var item = new EntryItem
            {
                RequestId = navigationResponseTiming.RequestId,
                OriginalRequestUrl = requestUriEntry.OriginalUrl,
                MimeType = navigationResponseTiming.MimeType,
                Initiator = navigationResponseTiming?.Initiator,
                NetworkRequestRecord = navigationResponseTiming,
                Type = resourceType,
                UrlHash = requestUriEntry.UriHash,
                Uri = requestUriEntry.Uri,
                IsSubdomain = requestUriEntry.IsSubdomain,
                IsInternal = requestUriEntry.IsInternal,
                UriEntry = requestUriEntry,
                EncodedDataLength = navigationResponseTiming.EncodedDataLength ?? 0,
                TransferSize = navigationResponseTiming.TransferSize ?? 0,
                Protocol = navigationResponseTiming.Protocol,
                TimeToFirstByte = navigationResponseTiming.TimeToHeadersMs
            };

            if (navigationResponseTiming.StatusCode.HasValue)
                item.StatusCode = (HttpStatusCode)navigationResponseTiming.StatusCode.Value;

            // RedirectToUrl starts as the raw URL and becomes the parsed original URL when parsing
            // succeeds. Document targets parse as Redirect, all others as Resource.
            if (navigationResponseTiming.RedirectType.HasValue)
            {
                item.IsRedirect = true;
                item.RedirectToUrl = navigationResponseTiming.RedirectUrl;
                var redirectUriType = resourceType == ResourceType.Document
                    ? UriType.Redirect
                    : UriType.Resource;
                var redirectUriParseResult = _uriCache.TryParse(redirectUriType, Uri, navigationResponseTiming.RedirectUrl);
                var redirectSuccessful = redirectUriParseResult.Item1;
                var redirectResult = redirectUriParseResult.Item2;
                if (redirectSuccessful)
                {
                    item.RedirectToUrl = redirectResult.OriginalUrl;
                }
            }

            return item;
        }

        /// <summary>
        /// Precondition: UrlEntry must be set, which BuildStartUrlEntryItem does on success;
        /// otherwise the dereference throws. Only anchor-click, JavaScript and meta-refresh
        /// redirect types count as client-side.
        /// </summary>
        public bool IsClientSideRedirect()
        {
            return
                UrlEntry.IsRedirect &&
                RedirectType is
                    RedirectType.AnchorClick or RedirectType.Javascript or
                    RedirectType.MetaTagRefresh;
        }

        /// <summary>
        /// Decides whether a third-party request is dropped and sets uriEntry.Exclude itself
        /// whenever it returns true. Non-GET requests go and images stay. Types ordered before
        /// Document in the enum go, as do Ping and Other. Without a front-end audit,
        /// script-initiated non-Document requests that are not Tag Manager requests go if they are
        /// Media or lie between Script and Manifest in enum order. Any exception yields false,
        /// which keeps the request.
        /// </summary>
        private bool ShouldExcludeThirdPartyRequests(NetworkRequestRecord request, UriEntry uriEntry)
        {
            try
            {
                if (!request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
                {
                    uriEntry.Exclude = true;
                    return true;
                }

                // IsImage is tested before the resource type, so once a request passes the GET
                // test, this method keeps every third-party image.
                if (request.IsImage)
                    return false;

                var resourceType = ParseResourceType(request.ResourceType);

                if (resourceType is < ResourceType.Document || resourceType == ResourceType.Ping ||
                    // only audit 3p favicons, whack everything else
                    resourceType == ResourceType.Other)
                {
                    uriEntry.Exclude = true;
                    return true;
                }

                // only audit initiated 3rd party scripts (unless GTM)
                if (resourceType != ResourceType.Document &&
                    !_config.DoFrontEndAudit &&
                    !string.IsNullOrEmpty(request.Initiator) &&
                    request.Initiator.Equals("script", StringComparison.OrdinalIgnoreCase) &&
                    !IsGoogleTagManagerRequest(request.Url))
                {
                    // if NOT a GTM request, and NOT FE, we want to exclude 3p FE resources
                    if (resourceType == ResourceType.Media || resourceType is >= ResourceType.Script and <= ResourceType.Manifest)
                    {
                        uriEntry.Exclude = true;
                        return true;
                    }
                }
            }
            catch
            {
                // eaten :(
            }
            return false;
        }

        /// <summary>
        /// Looks for the gtm.js?id=GTM- sequence anywhere in the URL, ignoring case. A null URL
        /// becomes an empty span and does not match.
        /// </summary>
        private static bool IsGoogleTagManagerRequest(string url)
        {
            return url.AsSpan().Contains(GoogleTagManagerIdSequence, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps Chrome resource-type names, including a few alternate spellings, to the enum by
        /// exact case-sensitive match. Empty, null or unknown names become Other.
        /// </summary>
        public static ResourceType ParseResourceType(string resourceType)
        {
            return resourceType switch
            {
                "Document" => ResourceType.Document,
                "Stylesheet" or "StyleSheet" => ResourceType.StyleSheet,
                "Image" or "Img" or "ImageSet" => ResourceType.Image,
                "Media" => ResourceType.Media,
                "Font" => ResourceType.Font,
                "Script" => ResourceType.Script,
                "TextTrack" => ResourceType.TextTrack,
                "XHR" or "Xhr" => ResourceType.Xhr,
                "Fetch" => ResourceType.Fetch,
                "EventSource" => ResourceType.EventSource,
                "WebSocket" => ResourceType.WebSocket,
                "Manifest" => ResourceType.Manifest,
                "Ping" => ResourceType.Ping,
                "" => ResourceType.Other,
                _ => ResourceType.Other
            };
        }

        /// <summary>
        /// Maps a navigation reason string to a RedirectType. Anything unrecognised, null included,
        /// gives null.
        /// </summary>
        public static RedirectType? GetRedirectType(string reason)
        {
            return reason switch
            {
                "httpHeaderRefresh" => RedirectType.HTTPHeaderRefresh,
                "scriptInitiated" => RedirectType.Javascript,
                "metaTagRefresh" => RedirectType.MetaTagRefresh,
                "formSubmissionPost" => RedirectType.FormPostSubmission,
                "formSubmissionGet" => RedirectType.FormGetSubmission,
                "anchorClick" => RedirectType.AnchorClick,
                "pageBlockInterstitial" => RedirectType.PageBlockInterstitial,
                "other" => RedirectType.Other,
                _ => null
            };
        }

        public void AddJavaScriptError(string error)
        {
            if (_isDisposed)
                return;

            JavaScriptErrors.Add(error);
        }

        /// <summary>
        /// Stores the message and counts it. With ampEnabled, its trimmed text is also checked for
        /// AMP validator output.
        /// </summary>
        public void AddConsoleMessage(ConsoleMessage consoleMessage, bool ampEnabled = false)
        {
            if (_isDisposed)
                return;

            ConsoleMessages.Add(consoleMessage);
            ConsoleMessageCount++;

            if (ampEnabled)
                AddAmpLogs(consoleMessage.Text?.Trim());
        }

        /// <summary>
        /// Counts the message and passes it to AMP parsing without adding it to ConsoleMessages.
        /// </summary>
        public void AddAmpConsoleMessage(ConsoleMessage consoleMessage)
        {
            if (_isDisposed)
                return;

            ConsoleMessageCount++;
            AddAmpLogs(consoleMessage.Text?.Trim());
        }

        /// <summary>
        /// Only lines mentioning AMP matter. The first exact success or error heading fixes
        /// IsAmpValid, and later headings are ignored; lines carrying the AMP project documentation
        /// link are counted as errors. Example: the heading "AMP validation had errors:" followed
        /// by two linked error lines gives IsAmpValid false and AmpErrors 2.
        /// </summary>
        private void AddAmpLogs(string log)
        {
            if (_isDisposed)
                return;

            if (log.IsNullOrWhiteSpace())
                return;

            try
            {
                if (log.IndexOf("AMP", StringComparison.OrdinalIgnoreCase) > -1)
                {
                    // Both heading branches return early, so a heading line is never counted as an
                    // error.
                    if (!IsAmpValid.HasValue && log.Equals("AMP validation successful.", StringComparison.OrdinalIgnoreCase))
                    {
                        IsAmpValid = true;
                        return;
                    }

                    if (!IsAmpValid.HasValue && log.Equals("AMP validation had errors:", StringComparison.OrdinalIgnoreCase))
                    {
                        IsAmpValid = false;
                        return;
                    }

                    if (log.IndexOf("see https://www.ampproject.org", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        AmpErrors++;
                    }
                }
            }
            catch
            {
                //eaten
            }
        }

        /// <summary>
        /// Blank HTML is ignored; anything else is handed to PageHtmlDocuments.
        /// </summary>
        public void AddHtmlResponse(string html)
        {
            if (_isDisposed)
                return;

            if (html.IsNullOrWhiteSpace())
                return;

            PageHtmlDocuments.AddResponseHtml(html);
        }

        /// <summary>
        /// Each recorded exception also increments JavaScriptErrorCount.
        /// </summary>
        public void AddException(string exceptionDetails)
        {
            if (_isDisposed)
                return;

            JavaScriptErrorCount++;
            Exceptions.Add(exceptionDetails);
        }

        /// <summary>
        /// Every non-empty call replaces CssRuleUsage with a new list. Only entries whose URL is a
        /// covered resource are kept, and an entry that fails to map is skipped.
        /// </summary>
        public void AddCssRuleUsage(CoverageEntry[] coverageEntries)
        {
            if (_isDisposed || coverageEntries == null || coverageEntries.Length == 0)
                return;

            CssRuleUsage = new List<ChromeCoverageEntry>(coverageEntries.Length);

            foreach (var entry in coverageEntries)
            {
                try
                {
                    if (string.IsNullOrEmpty(entry?.Url) || !IsCoveredResource(entry.Url))
                        continue;

                    CssRuleUsage.Add(ChromeCoverageEntryMapper.Map(entry));
                }
                catch
                {
                    // eaten
                }
            }
        }

        /// <summary>
        /// Works like AddCssRuleUsage but for script coverage: every non-empty call replaces
        /// ScriptCoverage with the covered entries.
        /// </summary>
        public void AddScriptCoverage(JSCoverageEntry[] scriptCoverage)
        {
            if (_isDisposed || scriptCoverage == null || scriptCoverage.Length == 0)
                return;

            ScriptCoverage = new List<ChromeCoverageEntry>(scriptCoverage.Length);

            foreach (var entry in scriptCoverage)
            {
                try
                {
                    if (string.IsNullOrEmpty(entry?.Url) || !IsCoveredResource(entry.Url))
                        continue;

                    ScriptCoverage.Add(ChromeCoverageEntryMapper.Map(entry));
                }
                catch
                {
                    // eaten
                }
            }
        }

        public void AddCookies(CookieParam[] cookies)
        {
            if (_isDisposed)
                return;

            Cookies = cookies;
        }

        /// <summary>
        /// Only NavigationStart, TaskDuration and ScriptDuration are read. Other keys are ignored,
        /// and a repeated call overwrites the three values.
        /// </summary>
        public void AddMetrics(Dictionary<string, decimal> metrics)
        {
            if (_isDisposed)
                return;

            if (metrics == null || metrics.Count == 0)
                return;

            foreach (var key in metrics.Keys)
            {
                var value = metrics[key];

                switch (key)
                {
                    case "NavigationStart":
                        NavigationStartTimeStamp = value;
                        break;
                    case "TaskDuration":
                        TaskDuration = value;
                        break;
                    case "ScriptDuration":
                        ScriptDuration = value;
                        break;
                }
            }
        }

        public void AddJavaScriptSnippetResult(JavaScriptSnippetResult result)
        {
            if (_isDisposed)
                return;

            if (result == null)
                return;

            JavaScriptSnippetResults.Add(result);
        }

        /// <summary>
        /// A missing payload sets NoResponse. Otherwise the parsed result is stored and Succeeded
        /// is set; if parsing throws, the status keeps its earlier value.
        /// </summary>
        public void AddAxeResults(System.Text.Json.JsonElement? axeResults)
        {
            if (_isDisposed)
                return;

            if (!axeResults.HasValue)
            {
                AxeStatus = AxeStatus.NoResponse;
                return;
            }

            AxeResults = AxeCoreJsonParser.Parse(_logger, axeResults.Value, _config.AxeSettings.ReturnAllData);
            AxeStatus = AxeStatus.Succeeded;
        }

        /// <summary>
        /// For each covered script entry with a body, this merges the entry's coverage ranges into
        /// its parsed script, converts the used part to UTF-8 bytes, and sets the entry's
        /// WastedBytes and WastedPercentage, then the page totals. It needs Entries from
        /// CombineRequestsAndResponses and ScriptCoverage from AddScriptCoverage; without coverage
        /// it changes nothing.
        /// </summary>
        public void CalculateUnusedJs(ConcurrentDictionary<long, ParsedScript> parsedScripts)
        {
            if (parsedScripts == null)
                return;

            if (!ScriptCoverage.HasItems())
                return;

            double totalJsBytes = 0;
            double wastedJsBytes = 0;
            var coverageByUrl = GroupByUrl(ScriptCoverage);
            // A single list is reused for every entry; CollectRanges clears it first.
            var ranges = new List<ChromeCoverageEntryRange>();

            foreach (var entry in Entries.Values)
            {
                if (entry == null || entry.Type != ResourceType.Script ||
                    entry.OriginalRequestUrl == null || entry.BodyLength == 0)
                    continue;

                try
                {
                    if (!IsCoveredResource(entry))
                        continue;

                    var parsedScript = CodeCoverageEntities.GetOrAddParsedScript(parsedScripts, entry, _logger);

                    if (parsedScript == null)
                        continue;

                    var byteLength = entry.BodyLength;
                    totalJsBytes += byteLength;

                    // Each script starts fully wasted, so one whose range work throws, or that
                    // finds no used bytes, reports 100 percent.
                    entry.WastedPercentage = 100;
                    entry.WastedBytes = byteLength;

                    CollectRanges(coverageByUrl, entry, ranges);

                    var usedUnits = parsedScript.AddRanges(parsedScript.TextLength, ranges);
                    var usedBytes = UsedBytes(parsedScript, entry, ranges, usedUnits);

                    // wastedJsBytes accumulates each script's used bytes.
                    wastedJsBytes += usedBytes;

                    entry.WastedBytes = byteLength - usedBytes;

                    if (usedBytes > 0)
                    {
                        // Example: BodyLength 2000 with 500 used bytes gives WastedBytes 1500 and
                        // WastedPercentage 100 - 25.0 = 75.
                        entry.WastedPercentage =
                            100 - Math.Round((double)usedBytes / byteLength * 100, 1, MidpointRounding.AwayFromZero);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Failed calculating unused JS for {Url}", entry.OriginalRequestUrl);
                }
            }

            // Page totals: with 2000 script bytes of which 500 are used, WastedJsLength is 1500
            // and WastedJsPercentage is 75. When no bytes were used, the percentage keeps its
            // previous value.
            WastedJsLength = totalJsBytes - wastedJsBytes;
            if ((totalJsBytes > 0) && (wastedJsBytes > 0))
            {
                WastedJsPercentage = 100 - Math.Round(wastedJsBytes / totalJsBytes * 100, 2);
            }
        }

        /// <summary>
        /// Follows the same pattern as CalculateUnusedJs for stylesheets and adds font-display
        /// counts. Covered sheets are scanned once through their parsed object, while uncovered
        /// first-party or CDN sheets get counts through FontDisplayOfUncovered.
        /// </summary>
        public void CalculateUnusedCss(
            ConcurrentDictionary<long, ParsedStyleSheet> parsedStyleSheets)
        {
            if (parsedStyleSheets == null)
                return;

            if (!CssRuleUsage.HasItems())
            {
                // without any coverage, the font-display of uncovered stylesheets is still checked
                CheckFontDisplayOfUncovered(parsedStyleSheets);
                return;
            }

            double totalBytes = 0;
            double wastedBytes = 0;
            var coverageByUrl = GroupByUrl(CssRuleUsage);
            var ranges = new List<ChromeCoverageEntryRange>();

            foreach (var entry in Entries.Values)
            {
                if (entry == null || entry.Type != ResourceType.StyleSheet ||
                    string.IsNullOrEmpty(entry.OriginalRequestUrl) || entry.BodyLength == 0)
                    continue;

                try
                {
                    var parsedStyleSheet = IsCoveredResource(entry)
                        ? CodeCoverageEntities.GetOrAddParsedStyleSheet(parsedStyleSheets, entry, _logger)
                        : null;

                    if (parsedStyleSheet == null)
                    {
                        // a 1p or CDN stylesheet that isn't covered must still report its font-display counts
                        if (IsFirstPartyCdn(entry))
                        {
                            (entry.FailedFontDisplayUrls, entry.PassedFontDisplayUrls) =
                                FontDisplayOfUncovered(parsedStyleSheets, entry);
                        }

                        continue;
                    }

                    var byteLength = entry.BodyLength;
                    totalBytes += byteLength;

                    // Runs before the byte work, so the font-display counts are set even if the
                    // range step later throws.
                    EnsureTextRemainsVisibleDuringWebFontLoad(parsedStyleSheet);
                    entry.FailedFontDisplayUrls = parsedStyleSheet.FailedFontDisplayUrls;
                    entry.PassedFontDisplayUrls = parsedStyleSheet.PassedFontDisplayUrls;

                    entry.WastedPercentage = 100;
                    entry.WastedBytes = byteLength;

                    CollectRanges(coverageByUrl, entry, ranges);

                    var usedUnits = parsedStyleSheet.AddRanges(parsedStyleSheet.TextLength, ranges);
                    var usedBytes = UsedBytes(parsedStyleSheet, entry, ranges, usedUnits);

                    wastedBytes += usedBytes;

                    entry.WastedBytes = byteLength - usedBytes;

                    if (usedBytes > 0)
                    {
                        entry.WastedPercentage =
                            100 - Math.Round((double)usedBytes / byteLength * 100, 1, MidpointRounding.AwayFromZero);
                    }
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Failed calculating unused css for {Url}", entry.OriginalRequestUrl);
                }
            }

            // Unlike the JS pass, a page with no measured stylesheet bytes reports 100 percent,
            // and zero used bytes also gives 100.
            WastedCssLength = totalBytes - wastedBytes;
            if (totalBytes > 0)
                WastedCssPercentage = 100 - Math.Round(wastedBytes / totalBytes * 100, 2);
            else
                WastedCssPercentage = 100;
        }

        /// <summary>
        /// Caches the first-party-or-CDN verdict on the entry, so repeated coverage and font checks
        /// parse the URL only once.
        /// </summary>
        internal bool IsFirstPartyCdn(EntryItem entry)
        {
            if (entry.IsFirstPartyOrCdn is {} isFirstPartyOrCdn)
                return isFirstPartyOrCdn;

            var value = IsFirstPartyCdn(entry.OriginalRequestUrl);
            entry.IsFirstPartyOrCdn = value;
            return value;
        }

        /// <summary>
        /// A resource counts as covered when it is not on the coverage exclusion list and is
        /// internal, a subdomain or CDN-hosted.
        /// </summary>
        public bool IsCoveredResource(string url)
        {
            return !CodeCoverageExclusions.IsExcluded(url) && IsFirstPartyCdn(url);
        }

        internal bool IsCoveredResource(EntryItem entry)
            => !CodeCoverageExclusions.IsExcluded(entry.OriginalRequestUrl) && IsFirstPartyCdn(entry);

        /// <summary>
        /// Converts the used part of a parsed source into UTF-8 bytes. For ASCII text whose length
        /// equals the body length, the unit count from AddRanges is the answer. Otherwise the
        /// ranges are measured over OrginalText, or, when that is null, over the body decoded into
        /// a pooled buffer.
        /// </summary>
        internal static long UsedBytes(BaseCodeCoverageEntity entity, EntryItem entry,
            List<ChromeCoverageEntryRange> ranges, int usedUnits)
        {
            // for pure-ASCII text the UTF-8 byte length equals the char length for every range
            if (entity.TextIsAscii && entry.BodyLength == entity.TextLength)
                return usedUnits;

            var text = entity.OrginalText;

            if (text != null)
                return UsedBytes(text.AsSpan(), ranges);

            var bodySpan = entry.GetBodySpan();
            // GetMaxCharCount bounds the decoded length, so the rented buffer is always large
            // enough; only the decoded prefix is measured.
            var chars = ArrayPool<char>.Shared.Rent(Encoding.UTF8.GetMaxCharCount(bodySpan.Length));

            try
            {
                return UsedBytes(chars.AsSpan(0, Encoding.UTF8.GetChars(bodySpan, chars)), ranges);
            }
            finally
            {
                // The buffer goes back to the pool even when measuring throws.
                ArrayPool<char>.Shared.Return(chars);
            }
        }

        // counts the UTF-8 bytes of each range's slice on its own
        private static long UsedBytes(ReadOnlySpan<char> text, List<ChromeCoverageEntryRange> ranges)
        {
            long used = 0;

            foreach (var range in ranges)
            {
                // Ranges are clamped into the text: with length 10, a range from 8 to 15 measures
                // chars 8 to 10, and a range ending before its start measures nothing. Each range
                // is counted on its own, so bytes shared by overlapping ranges are added more than
                // once.
                var start = Math.Clamp(range.Start, 0, text.Length);
                var end = Math.Clamp(range.End, start, text.Length);
                used += Encoding.UTF8.GetByteCount(text.Slice(start, end - start));
            }

            return used;
        }

        // a URL can own more than one coverage entry
        private static Dictionary<string, List<ChromeCoverageEntry>> GroupByUrl(
            List<ChromeCoverageEntry> coverage)
        {
            // Coverage items with no URL are dropped, and keys compare ordinally.
            var byUrl = new Dictionary<string, List<ChromeCoverageEntry>>(
                coverage.Count, StringComparer.Ordinal);

            foreach (var entry in coverage)
            {
                if (string.IsNullOrEmpty(entry?.Url))
                    continue;

                if (!byUrl.TryGetValue(entry.Url, out var entries))
                {
                    entries = new List<ChromeCoverageEntry>(1);
                    byUrl.Add(entry.Url, entries);
                }

                entries.Add(entry);
            }

            return byUrl;
        }

        /// <summary>
        /// Refills ranges with every coverage range recorded under the entry's original URL and,
        /// when it differs, under its absolute URL.
        /// </summary>
        private static void CollectRanges(Dictionary<string, List<ChromeCoverageEntry>> coverageByUrl,
            EntryItem entry, List<ChromeCoverageEntryRange> ranges)
        {
            ranges.Clear();

            // match both the raw request URL and the normalised Uri.AbsoluteUri
            AddRangesFor(coverageByUrl, entry.OriginalRequestUrl, ranges);

            var absoluteUrl = entry.Uri.AbsoluteUri;
            if (!string.Equals(absoluteUrl, entry.OriginalRequestUrl, StringComparison.Ordinal))
                AddRangesFor(coverageByUrl, absoluteUrl, ranges);
        }

        private static void AddRangesFor(Dictionary<string, List<ChromeCoverageEntry>> coverageByUrl,
            string url, List<ChromeCoverageEntryRange> ranges)
        {
            if (!coverageByUrl.TryGetValue(url, out var entries))
                return;

            foreach (var entry in entries)
                ranges.AddRange(entry.Ranges);
        }

        /// <summary>
        /// True when the URL parses as internal to the page or a subdomain of it, or when its host
        /// is a CDN. False for empty, data: or blob: URLs, when the page Uri is unset, when parsing
        /// fails, or on any exception.
        /// </summary>
        public bool IsFirstPartyCdn(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url) || Uri == null ||
                    url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
                    return false;

                var uriParseOperationResult = _uriCache.TryParse(UriType.Resource, Uri, url);
                var successful = uriParseOperationResult.Item1;
                var uriEntry = uriParseOperationResult.Item2;

                if (!successful)
                    return false;

                if (uriEntry.IsInternal || uriEntry.IsSubdomain)
                {
                    return true;
                }

                return _cdnHostDecisionMaker.IsCdn(uriEntry.Uri);
            }
            catch (Exception)
            {
                // eaten
            }

            return false;
        }

        private void EnsureTextRemainsVisibleDuringWebFontLoad(ParsedStyleSheet parsedStyleSheet)
        {
            var text = parsedStyleSheet.OrginalText;

            if (parsedStyleSheet.FontDisplayChecked || text.IsNullOrEmpty())
                return;

            try
            {
                var (fail, pass) = FontDisplayOf(text);

                parsedStyleSheet.FailedFontDisplayUrls = fail.Count;
                parsedStyleSheet.FailedFontDisplayUrlList = string.Join(',', fail);
                parsedStyleSheet.PassedFontDisplayUrls = pass.Count;
                parsedStyleSheet.PassedFontDisplayUrlList = string.Join(',', pass);
            }
            finally
            {
                parsedStyleSheet.FontDisplayChecked = true;
            }
        }

        /// <summary>
        /// Used when no CSS coverage exists. Every stylesheet entry with a body that is first-party
        /// or CDN but not covered gets font-display counts from its body.
        /// </summary>
        private void CheckFontDisplayOfUncovered(ConcurrentDictionary<long, ParsedStyleSheet> parsedStyleSheets)
        {
            foreach (var entry in Entries.Values)
            {
                if (entry == null || entry.Type != ResourceType.StyleSheet ||
                    string.IsNullOrEmpty(entry.OriginalRequestUrl) || entry.BodyLength == 0)
                    continue;

                try
                {
                    // IsCoveredResource already includes the first-party check, so only
                    // first-party or CDN sheets on the exclusion list get past here.
                    if (IsCoveredResource(entry) || !IsFirstPartyCdn(entry))
                        continue;

                    (entry.FailedFontDisplayUrls, entry.PassedFontDisplayUrls) =
                        FontDisplayOfUncovered(parsedStyleSheets, entry);
                }
                catch (Exception e)
                {
                    _logger.Warning(e, "Failed checking the font-display of {Url}", entry.OriginalRequestUrl);
                }
            }
        }

        /// <summary>
        /// Delegates to CodeCoverageEntities.FontDisplayOf, keyed by the entry's URL hash, with
        /// this object and the entry passed as state. The callback decodes the body as UTF-8 and
        /// returns only the two counts.
        /// </summary>
        private (int FailedFontDisplayUrls, int PassedFontDisplayUrls) FontDisplayOfUncovered(
            ConcurrentDictionary<long, ParsedStyleSheet> parsedStyleSheets, EntryItem entry)
        {
            return CodeCoverageEntities.FontDisplayOf(parsedStyleSheets, entry.UrlHash,
                (ChromeSessionResponse: this, Entry: entry),
                state =>
                {
                    var (fail, pass) = state.ChromeSessionResponse.FontDisplayOf(
                        Encoding.UTF8.GetString(state.Entry.GetBodySpan()));
                    return (FailedFontDisplayUrls: fail.Count, PassedFontDisplayUrls: pass.Count);
                });
        }

        private (List<string>, List<string>) FontDisplayOf(string text)
        {
            var fontFaceRegex = FontFaceRegex();
            var fontDisplayRegex = FontDisplayRegex();
            var fontFaceUrlRegex = FontFaceUrlRegex();

            var fail = new List<string>();
            var pass = new List<string>();

            var searchOffset = 0;
            while (searchOffset < text.Length)
            {
                var fontFaceOffset = text.IndexOf("@font-face", searchOffset, StringComparison.Ordinal);
                if (fontFaceOffset < 0)
                    break;

                // The segment runs from just after the previous closing brace to the rule's own
                // closing brace. Example: for @font-face{src:url(f.woff)} at offset 0,
                // segmentStart is 0, closingBrace is 26, length is 27, and the next search starts
                // at 27.
                var segmentStart = fontFaceOffset == 0 ? 0 : text.LastIndexOf('}', fontFaceOffset - 1) + 1;
                var closingBrace = text.IndexOf('}', fontFaceOffset);
                var hasClosingBrace = closingBrace >= 0;
                if (!hasClosingBrace)
                    closingBrace = text.Length;

                var segmentLength = closingBrace - segmentStart;
                searchOffset = closingBrace + 1;

                // at end of input the segment has no closing brace - bound the match by writing one
                // at the very end, as the regexes require a terminating brace
                var haystack = text;
                var startIndex = segmentStart;
                var length = segmentLength + 1;
                if (!hasClosingBrace)
                {
                    // Example: input ending in @font-face{src:url(f.woff) becomes that segment
                    // plus a closing brace, searched from 0 over its full length. searchOffset
                    // then passes the end of the input, so the loop stops.
                    haystack = string.Concat(text.AsSpan(segmentStart, segmentLength), "}".AsSpan());
                    startIndex = 0;
                }

                var fontMatch = fontFaceRegex.Match(haystack, startIndex, length);
                if (!fontMatch.Success)
                    continue;

                var declaration = fontMatch.Groups["declaration"].Value;
                // Only the first url() in the declaration is used, and its quotes are stripped
                // afterwards.
                var urlMatch = fontFaceUrlRegex.Match(declaration);
                if (!urlMatch.Success)
                    continue;

                var url = urlMatch.Groups["url"]
                    .Value.Replace("\"", string.Empty)
                    .Replace("'", string.Empty)
                    .Trim();

                // Non-http URLs go through UriHelper.TryCreate with the page Uri, and its
                // OriginalString is used; the rule is skipped when that gives null or empty.
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    url = UriHelper.TryCreate(url, Uri)?.OriginalString;
                }

                if (string.IsNullOrEmpty(url))
                    continue;

                // font-display is searched across the whole segment. The value test is a
                // case-sensitive substring check, so auto, or no declaration at all, counts as
                // fail.
                var displayMatch = fontDisplayRegex.Match(haystack, startIndex, length);
                if (displayMatch.Success)
                {
                    var display = displayMatch.Groups["display"].Value;
                    if (display.IndexOf("block", StringComparison.Ordinal) > -1 ||
                        display.IndexOf("fallback", StringComparison.Ordinal) > -1 ||
                        display.IndexOf("swap", StringComparison.Ordinal) > -1 ||
                        display.IndexOf("optional", StringComparison.Ordinal) > -1)
                    {
                        pass.Add(url);
                        continue;
                    }
                }

                fail.Add(url);
            }

            return (fail, pass);
        }

        /// <summary>
        /// Captures the text between the rule's opening brace and the first closing brace;
        /// Singleline lets the capture span lines.
        /// </summary>
        [GeneratedRegex(@"@font-face\s*{(?<declaration>.*?)}",
            RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.Compiled,
            RegexTimeoutMilliseconds)]
        private static partial Regex FontFaceRegex();

        /// <summary>
        /// Requires a word value followed by ; or }, so the match ends inside the declaration.
        /// </summary>
        [GeneratedRegex(@"font-display\s*:\s*(?<display>\w+)\s*(;|\})",
            RegexOptions.ExplicitCapture | RegexOptions.Compiled,
            RegexTimeoutMilliseconds)]
        private static partial Regex FontDisplayRegex();

        /// <summary>
        /// The lazy match stops at the first closing parenthesis.
        /// </summary>
        [GeneratedRegex(@"url\((?<url>.*?)\)",
            RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.Compiled,
            RegexTimeoutMilliseconds)]
        private static partial Regex FontFaceUrlRegex();

        /// <summary>
        /// Matches UA- followed by two digit groups, for example UA-123-4. Unlike the generated
        /// regexes, it has no timeout.
        /// </summary>
        private static readonly Regex GoogleAnalyticsCode = new Regex("(UA-[0-9]+-[0-9]+)");
    }
}
