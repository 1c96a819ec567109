/*
 * Turns a page request into a CrawledPage by navigating with a lazily created Chrome process pool
 * and copying the results onto a pooled page object. MakeRequest checks cancellation first, then
 * asks the pool for a response. It returns early with exceptions set when the response is missing,
 * timed out or failed. Otherwise it copies network, console, accessibility and coverage data,
 * makes a pooled child page for each other network entry, and extracts content only for an OK
 * status the caller's predicate accepts. Status and resource requests go to an
 * HttpClientPageRequester that shares the extractor and cancellation source, and Close shuts both
 * down.
 */
using System.Net;
using PuppeteerSharp;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Axe;
using Dalrotix.Core.Html;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Http;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Chrome;

/// <summary>
/// Requests pages through a pool of Chrome processes (one per three of the configured threads,
/// started on the first page); the document's response becomes the crawled page's response and
/// its response and rendered HTML the page's content. Status-only and resource requests have no
/// page to render and go through the HTTP client requester.
/// </summary>
public sealed class ChromePageRequester : IPageRequester
{
    private readonly UriCache _uriCache;
    private readonly IWebsiteAuditorConfiguration _config;
    private readonly IWebContentExtractor _extractor;
    private readonly ExternalHostDecisionMaker _externalHostDecisionMaker;
    /// <summary>
    /// Checked once before each Chrome request and not passed to the pool; the same source goes to
    /// the HTTP requester.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly ILogger _logger;
    private readonly HttpClientPageRequester _httpRequester;
    private readonly CdnHostDecisionMaker _cdnHostDecisionMaker;
    /// <summary>
    /// Lazy, so no Chrome process starts until the first MakeRequest; Lazy's default mode creates
    /// one pool even when first calls race. The size passed is the configured thread count, at
    /// least 1.
    /// </summary>
    private readonly Lazy<ChromeProcessPool> _pool;

    /// <summary>
    /// Passes no extractor, so the main constructor builds one from the configuration.
    /// </summary>
    public ChromePageRequester(UriCache uriCache, IWebsiteAuditorConfiguration config,
        CancellationTokenSource cancellationTokenSource, ExternalHostDecisionMaker externalHostDecisionMaker,
        ThirdPartyTrackingDecisionMaker thirdPartyTrackingDecisionMaker, ILogger logger)
        : this(uriCache, config, null, externalHostDecisionMaker, thirdPartyTrackingDecisionMaker, cancellationTokenSource, logger)
    {
    }

    /// <summary>
    /// Passes no tracking decision maker.
    /// </summary>
    public ChromePageRequester(UriCache uriCache, IWebsiteAuditorConfiguration config, WebContentExtractor extractor,
        ExternalHostDecisionMaker externalHostDecisionMaker, CancellationTokenSource cancellationTokenSource, ILogger logger)
        : this(uriCache, config, extractor, externalHostDecisionMaker, null, cancellationTokenSource, logger)
    {
    }

    /// <summary>
    /// The third-party tracking decision maker is taken for the callers' sake: Chrome blocks the
    /// crawl's configured URL patterns (BlockedUrlPatterns, its tracking categories included), so
    /// nothing reads it.
    /// </summary>
    public ChromePageRequester(UriCache uriCache, IWebsiteAuditorConfiguration config, WebContentExtractor? extractor,
        ExternalHostDecisionMaker externalHostDecisionMaker, ThirdPartyTrackingDecisionMaker? thirdPartyTrackingDecisionMaker,
        CancellationTokenSource cancellationTokenSource, ILogger logger)
    {
        // The extractor, HTTP requester, CDN host check and pool size all read config.
        ArgumentNullException.ThrowIfNull(config);
        _uriCache = uriCache;
        _config = config;
        // This logger is tagged with the type, while the HTTP requester below gets the untagged
        // one.
        _logger = logger.ForContext(GetType());
        // The same extractor instance is handed to the HTTP requester, so Chrome and HTTP
        // responses are extracted by one object.
        _extractor = extractor ?? new WebContentExtractor(_logger, PageHtmlDocuments.GetHtmlParserOptions(config), RepeatedEventLog.For(config));
        _externalHostDecisionMaker = externalHostDecisionMaker;
        _cancellationTokenSource = cancellationTokenSource;
        _httpRequester = new HttpClientPageRequester(logger, config, _extractor, cancellationTokenSource);
        // The sanitized custom allowed domains from the resource-blocking settings, together with
        // the site's root URI, configure the CDN host decision maker; when ResourceBlocking is
        // null, null goes to the sanitizer.
        var allowedCdnHosts = Dalrotix.Configuration.Crawler.ResourceBlockingInputSanitizer.SanitizeDomains(
            config.ResourceBlocking?.CustomAllowedDomains);
        _cdnHostDecisionMaker = new CdnHostDecisionMaker(_logger, UriHelper.ToRootUri(config.Uri), allowedCdnHosts);
        _pool = new Lazy<ChromeProcessPool>(() => ChromeProcessPoolFactory.Create(_logger, Math.Max(1, config.MaxConcurrentThreadCount)));
    }

    /// <summary>
    /// Overload whose predicate accepts every page, so content is downloaded for any OK response.
    /// </summary>
    public CrawledPage MakeRequest(PageToCrawl pageToCrawl, WebsiteAuditCrawl websiteAuditCrawl, ILogger logger,
        string? acceptedLanguage = null, bool enablePerformance = false)
        => MakeRequest(pageToCrawl, websiteAuditCrawl, logger, _ => true, acceptedLanguage, enablePerformance);

    public CrawledPage MakeRequest(PageToCrawl pageToCrawl, WebsiteAuditCrawl websiteAuditCrawl, ILogger logger,
        Func<CrawledPage, bool> shouldDownloadContent, string? acceptedLanguage = null, bool enablePerformance = false)
    {
        // The page object comes from a shared pool and is filled from pageToCrawl before any
        // check, so every return path hands back a populated page.
        var crawledPage = ObjectPoolRegistry.CrawledPagePool!.Get();
        pageToCrawl.MapToCrawledPage(crawledPage);

        // A cancelled crawl returns before the pool is created or Chrome is touched, with both
        // exception fields set and no request timings.
        if (_cancellationTokenSource?.IsCancellationRequested == true)
        {
            crawledPage.Exception = new OperationCanceledException("Page Request cancelled");
            crawledPage.WebException = new WebException("Page Request cancelled", WebExceptionStatus.RequestCanceled);
            return crawledPage;
        }

        crawledPage.RequestStarted = DateTime.UtcNow;
        var pool = _pool.Value;
        // The response is disposed when this method returns, after its data has been moved onto
        // the page.
        using var response = pool.GetResponse(_uriCache, crawledPage.Uri, pageToCrawl.Source, _config, _cdnHostDecisionMaker,
            websiteAuditCrawl?.ParsedStyleSheets, websiteAuditCrawl?.ParsedScripts, logger, _externalHostDecisionMaker,
            acceptedLanguage, enablePerformance);
        // Completion is stamped before the checks, so missing, timed-out and failed requests still
        // carry both timings.
        crawledPage.RequestCompleted = DateTime.UtcNow;

        if (response == null)
        {
            // ChromeNotRunning is set only from the pool's state at this moment.
            crawledPage.ChromeNotRunning = !pool.IsRunning;
            crawledPage.Exception = new InvalidOperationException("Chrome returned no response");
            crawledPage.WebException = new WebException("Chrome returned no response", WebExceptionStatus.UnknownError);
            return crawledPage;
        }

        // A timeout is reported before any navigation exception is looked at.
        if (response.TimedOut)
        {
            crawledPage.Exception = new TimeoutException("Page Request timeout occurred");
            crawledPage.WebException = new WebException("Page Request timeout occurred", WebExceptionStatus.Timeout);
            return crawledPage;
        }

        if (response.Exception != null)
        {
            _logger.Debug(response.Exception, "Chrome navigation failed for {Url}", crawledPage.Uri);
            crawledPage.Exception = response.Exception;
            crawledPage.WebException = new WebException(response.Exception.Message, response.Exception);
            return crawledPage;
        }

        // No document entry means a plain return: no response, no exception, no content.
        if (response.UrlEntry == null)
        {
            return crawledPage;
        }

        crawledPage.ChromeRequestEntry = response.UrlEntry;
        crawledPage.TimeToFirstByte = response.UrlEntry.TimeToFirstByte ?? 0;
        crawledPage.HttpWebResponse = new ChromeHttpWebResponseWrapper(response.UrlEntry, response.Cookies);
        // Request headers come from the document's network record, else from the first navigation
        // timing, else an empty dictionary, so HttpWebRequest is always set past this point.
        var requestHeaders = response.GetDocumentNetworkRequestRecord()?.RequestHeaders
                             ?? response.NavigationResponse?.Timings.FirstOrDefault()?.RequestHeaders;
        crawledPage.HttpWebRequest = new ChromeHttpRequestWrapper(requestHeaders ?? new Dictionary<string, string>());
        crawledPage.ChromeScreenCaptures = response.ChromeScreenCaptures;
        crawledPage.JavaScriptErrorCount = response.JavaScriptErrorCount;
        crawledPage.JavascriptErrors = response.JavaScriptErrors;
        crawledPage.ConsoleMessageCount = response.ConsoleMessageCount;
        crawledPage.LogErrorCount = response.LogErrorCount;
        crawledPage.LogWarningCount = response.LogWarningCount;
        crawledPage.LogInfoCount = response.LogInfoCount;
        crawledPage.AxeStatus = response.AxeStatus;
        // Axe results are kept only when the run succeeded; otherwise only the status is recorded.
        if (response.AxeStatus == AxeStatus.Succeeded)
        {
            crawledPage.AxeResults = response.AxeResults;
        }

        crawledPage.WastedCssBytes = response.WastedCssLength;
        crawledPage.WastedCssPercentage = response.WastedCssPercentage;
        crawledPage.WastedJsBytes = response.WastedJsLength;
        crawledPage.WastedJsPercentage = response.WastedJsPercentage;
        crawledPage.IsAmpValid = response.IsAmpValid;
        crawledPage.AmpErrors = response.AmpErrors;
        crawledPage.TagManagerGoogleAnalyticsCodes = [.. response.TagManagerGoogleAnalyticsCodes];
        // Every network entry except the document's own, matched by request id ordinally, becomes
        // a child resource page.
        crawledPage.Resources = response.Entries.Values
            .Where(entry => !string.Equals(entry.RequestId, response.UrlEntry.RequestId, StringComparison.Ordinal))
            .Select(entry => Resource(crawledPage, entry, response.Cookies)).ToList();

        // Content is extracted only for a status IsOk accepts under the config flag, and only when
        // the caller's predicate, stored as CrawlDecision, says yes.
        if (crawledPage.HttpWebResponse.StatusCode.IsOk(_config.CollectHttpResponseDataWhenExceptionThrown))
        {
            crawledPage.CrawlDecision = shouldDownloadContent(crawledPage);
            if (crawledPage.CrawlDecision)
            {
                crawledPage.Data = _extractor.GetContent(response.PageHtmlDocuments, crawledPage.HttpWebResponse.Headers);
            }
        }

        return crawledPage;
    }

    /// <summary>
    /// A resource the page loaded, as PageCrawler records it beside the page
    /// (ReportChromeResourcesUrisToKeep) and the analysers read it: its network entry, its
    /// response and its code-coverage figures; its source from the type Chrome gave the request.
    /// </summary>
    private static CrawledPage Resource(CrawledPage page, EntryItem entry, CookieParam[] cookies)
    {
        // Each resource takes its own object from the same page pool as the page.
        var resource = ObjectPoolRegistry.CrawledPagePool!.Get();
        resource.Initialize(entry.UriEntry);
        // Chrome's resource type picks the source: a Document loaded inside the page counts as an
        // iframe, XHR and fetch as Ajax, and any other type as Browser.
        resource.Source = entry.Type switch
        {
            ResourceType.Image => UriSource.ImageTag,
            ResourceType.StyleSheet => UriSource.StyleSheet,
            ResourceType.Script => UriSource.Javascript,
            ResourceType.Font => UriSource.FontLink,
            ResourceType.Document => UriSource.Iframe,
            ResourceType.Xhr or ResourceType.Fetch => UriSource.Ajax,
            _ => UriSource.Browser
        };
        resource.ParentUri = page.Uri;
        resource.ParentUrl = page.Url;
        // One level deeper than the page that loaded it.
        resource.CrawlDepth = page.CrawlDepth + 1;
        resource.CrawlSource = page.CrawlSource;
        // Start and end times are the parent page's; the resource's own timing is only the
        // TimeToFirstByte taken from its entry.
        resource.RequestStarted = page.RequestStarted;
        resource.RequestCompleted = page.RequestCompleted;
        resource.ChromeRequestEntry = entry;
        resource.TimeToFirstByte = entry.TimeToFirstByte ?? 0;
        resource.HttpWebResponse = new ChromeHttpWebResponseWrapper(entry, cookies);
        resource.WastedBytes = entry.WastedBytes;
        resource.WastedPercentage = entry.WastedPercentage;
        resource.FailedFontDisplayUrls = entry.FailedFontDisplayUrls;
        resource.PassedFontDisplayUrls = entry.PassedFontDisplayUrls;
        return resource;
    }

    /// <summary>
    /// Status and resource requests never start Chrome; they go straight to the HTTP requester.
    /// </summary>
    public CrawledPage MakeHttpStatusRequest(PageToCrawl pageToCrawl, ILogger logger, bool head = false)
        => _httpRequester.MakeHttpStatusRequest(pageToCrawl, logger, head);

    public CrawledPage MakeResourceRequest(PageToCrawl pageToCrawl, ILogger logger)
        => _httpRequester.MakeResourceRequest(pageToCrawl, logger);

    public CrawledPage MakeResourceRequest(PageToCrawl pageToCrawl, ILogger logger, Func<CrawledPage, bool> shouldDownloadContent)
        => _httpRequester.MakeResourceRequest(pageToCrawl, logger, shouldDownloadContent);

    /// <summary>
    /// The HTTP requester is closed first; the pool is disposed only if a request created it, so
    /// closing an unused requester starts no Chrome.
    /// </summary>
    public void Close()
    {
        _httpRequester.Close();
        if (_pool.IsValueCreated)
        {
            _pool.Value.Dispose();
        }
    }

    /// <summary>
    /// Cancel only closes; it does not signal the cancellation source.
    /// </summary>
    public void Cancel() => Close();
}
