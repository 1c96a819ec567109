/*
 * Turns each crawled page into a UrlResource record, fills it through a chain of analysers chosen
 * by configuration flags, and buffers the records for batched inserts into the project database.
 * The constructor builds the shared helpers once per crawl, including the HTML document analyser
 * and, when template analysis is on, the template classifiers, so every page reuses them.
 * AnalyzeSuccessfulUrl is the main path: it creates the record through the factory and may promote
 * an unknown content type to HTML. It then runs the robots, AMP, security and international
 * stages, and for internal HTML pages also resources, templates, document analysis, structured
 * data, social tags, accessibility, performance and links; CSS, JavaScript and image responses get
 * minification and compression checks instead. Each finished record goes into a concurrent bag
 * that QueueForInsert drains in batches, and Finished writes whatever remains, so it must run
 * after the last page.
 */
using Serilog;
using Dalrotix.Analysers.Html;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Analysers.StructuredData.SchemaOrg;
using Dalrotix.Common;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Uris;
using Dalrotix.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Core.Axe;
using Dalrotix.Core.Breadcrumbs;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.ContentSearch;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Crawler.DecisionMakers;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Hints.Urls;
using Dalrotix.Core.Html;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.Http;
using Dalrotix.Core.Images;
using Dalrotix.Core.JavaScriptSnippets;
using Dalrotix.Core.Lighthouse;
using Dalrotix.Core.Lighthouse.Insights;
using Dalrotix.Core.Lighthouse.Scoring;
using Dalrotix.Core.Robots;
using SchedulerRobotsDotText = Dalrotix.Core.Robots.SchedulerRobotsDotText;
using Dalrotix.Core.Security;
using Dalrotix.Core.Uris;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.WebsiteAuditor.Amp;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Frontend.Commands;
using Dalrotix.Core.WebsiteAuditor.HtmlData;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Performance;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Core.WebsiteAuditor.Social;
using Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;
using Dalrotix.Core.WebsiteAuditor.Urls.Commands;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.QueryExtensions;
using Dalrotix.HtmlParser.TextExtraction;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using System.Collections.Concurrent;
using System.Net;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

/// <summary>
/// Analyzes each url to determine the properties to be stored for each url
/// </summary>
public class UrlResourceAnalyzer
{
    public const int MinimumTotalKbForLayoutImage = 5;
    public const int MinimumTotalPixelSizeForLayoutImage = 10000;

    /// <summary>
    /// Each template is both the Serilog message and the key handed to _repeatedEvents.ShouldLog,
    /// so a warning is written only when ShouldLog allows it for that template and exception; the
    /// counts that were held back are reported by Finished through LogSuppressedCounts.
    /// </summary>
    private const string UrlResourceNullTemplate = "{Url} UrlResource was null";
    private const string AnalyzeFailedTemplate = "An error occurred whilst analyzing {Url}";
    private const string ClassifyFailedTemplate = "An error occurred whilst classifying the HTML template of {Url}";
    private const string ContentExtractionFailedTemplate = "An error occurred whilst extracting data using the content extractor for {Url}";
    private const string ContentSearchFailedTemplate = "An error occurred whilst searching data using the content searcher for {Url}";
    private const string EstimateMinifyFailedTemplate = "Error while estimating the minify saving for {Url}";
    private const string CssMinifiedFailedTemplate = "Error while checking if CSS is minified for {Url}";
    private const string LegacyJavaScriptFailedTemplate = "Error while scanning for legacy JavaScript in {Url}";
    private const string JsMinifiedFailedTemplate = "Error while checking if JS is minified for {Url}";
    private const string ResultQueuedSubscriberFailedTemplate = "ResultQueuedForInsert subscriber threw";
    private const string TakeForInsertFailedTemplate = "Exception thrown trying to take {Count} url resources for insert";
    private const string InsertFailedTemplate = "Exception thrown trying to insert {Count} UrlResources";
    private const string BatchCommittedSubscriberFailedTemplate = "BatchCommitted subscriber threw for a batch of {Count} URLs (Committed={Committed})";

    /// <summary>
    /// Raised while QueueForInsert moves items out of the bag; any other caller of QueueForInsert
    /// waits in 10 ms steps until it drops, so records are not added while a batch is being taken.
    /// </summary>
    private bool _dequeuing;
    /// <summary>
    /// Guards the Processing backing field and the check-and-set in TryBeginSaving.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Serialises the code-coverage flush, which both a batch drain in QueueForInsert and the final
    /// write in Finished can start.
    /// </summary>
    private readonly Lock _codeCoverageFlushLock = new();
    /// <summary>
    /// When null, nothing is written: QueueForInsert and Finished return at once,
    /// UpdateParsedScriptsAndStyleSheets does nothing, and the constructor picks
    /// RepeatedEventLog.None.
    /// </summary>
    private readonly IProcessDatabaseSession? _projectDatabaseSession;
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;
    private readonly IWebsiteAuditorConfiguration _configuration;
    private readonly CookieInfoJar? _cookieInfoJar;
    private readonly ContentSearcher _contentSearcher;
    private readonly ContentExtractor _contentExtractor;
    private readonly CancellationToken _cancellationToken;
    private readonly Uri _rootUri;
    private readonly SchedulerRobotsDotText _robotsDotText;
    private readonly UriCache _uriCache;
    private readonly HtmlSaver _htmlSaver;
    private readonly bool _parseHtmlTemplates;
    private readonly MinifyEstimates _minifyEstimates;
    private readonly UrlResourceFactory _urlResourceFactory;
    /// <summary>
    /// Optional; handed to link analysis and to every InsertUrlResourcesCommand.
    /// </summary>
    private readonly ILinkScheduler? _linkScheduler;
    private readonly HtmlTemplateClassifier _htmlTemplateClassifier;
    /// <summary>
    /// Server runs skip the file copy of the rendered HTML in SaveHtml; the compressed HTML row on
    /// the record does not depend on this.
    /// </summary>
    private readonly bool _isServer;
    private readonly ILogger _logger;
    /// <summary>
    /// Minification verdicts keyed by URL hash, shared across pages so a script or style sheet seen
    /// again reuses the first result; TryAdd keeps whichever verdict was stored first.
    /// </summary>
    private readonly ConcurrentDictionary<long, bool> _minifiedJs = new();
    private readonly ConcurrentDictionary<long, bool> _minifiedCss = new();
    /// <summary>
    /// Unordered buffer of analysed records waiting for a batch insert; filled by QueueForInsert
    /// and emptied there in batches and by Finished.
    /// </summary>
    private readonly ConcurrentBag<UrlResource> _urlResourceToSaveQueue = [];
    private readonly CdnHostDecisionMaker _cdnHostDecisionMaker;
    /// <summary>
    /// True while one caller of QueueForInsert owns the current drain and insert; set only through
    /// TryBeginSaving and cleared when that insert ends.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Live count of analysis calls in progress, changed only through Interlocked so concurrent
    /// callers get distinct values; each new value is copied into Processing.
    /// </summary>
    private long _urlsCurrentlyProcessing;
    private int _processing;
    /// <summary>
    /// These two serialisers turn the crawl's parsed scripts and style sheets into rows for the
    /// code-coverage write in UpdateParsedScriptsAndStyleSheets.
    /// </summary>
    private readonly ParsedScriptSerializer _parsedScriptSerializer;
    private readonly ParsedStyleSheetSerializer _parsedSheetSheetSerializer;

    /// <summary>
    /// Assigned in InitHtmlDocumentAnalyser rather than in the constructor body, so it cannot be
    /// readonly; its Options object is also changed mid-crawl when similar-content checking is
    /// switched off.
    /// </summary>
    private HtmlDocumentAnalyser _htmlDocumentAnalyser;
    private readonly StructuredDataAnalyzerOptions _structuredDataAnalyzerOptions;
    private readonly LinkAnalyzer _linkAnalyzer;
    /// <summary>
    /// Optional; when null, UpdateCrawlTimeStatistics does nothing.
    /// </summary>
    private readonly ICrawlTimeStatistics? _crawlTimeStatistics;
    private readonly RepeatedEventLog _repeatedEvents;

    /// <summary>
    /// Builds every per-crawl helper once so each page reuses them. The passed configuration object
    /// is changed in place: DoContentSearch and DoContentExtraction are forced to false when their
    /// item lists are empty, and any other holder of the same configuration instance sees the
    /// changed flags.
    /// </summary>
    public UrlResourceAnalyzer(bool isServer, Settings settings, IProcessDatabaseSession projectDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl, IWebsiteAuditorConfiguration configuration, SchedulerRobotsDotText robotsDotText, HtmlLinkParser htmlLinkParser, UriCache uriCache, CancellationToken cancellationToken, ILogger? logger = null, CookieInfoJar? cookieInfoJar = null, ILinkScheduler? linkScheduler = null, Dictionary<string, HashSet<string>>? spellCheckerGlobalIgnores = null, ICrawlTimeStatistics? crawlTimeStatistics = null)
    {
        // Without a logger, Serilog's silent logger is used, so the logging calls below never need
        // a null check; ForContext tags entries with this type.
        _logger = (logger ?? Serilog.Core.Logger.None).ForContext<UrlResourceAnalyzer>();

        _projectDatabaseSession = projectDatabaseSession;
        _websiteAuditCrawl = websiteAuditCrawl;
        _configuration = configuration;
        // With no database session the log is RepeatedEventLog.None, the same case in which
        // nothing is inserted.
        _repeatedEvents = projectDatabaseSession is not null
            ? RepeatedEventLog.For(configuration)
            : RepeatedEventLog.None;
        // The minify-estimate store comes from CrawlBodyScans for this configuration;
        // EstimateMinify fills it per JavaScript or CSS response and AuditPerformance hands the
        // same instance to LighthouseAudit.
        _minifyEstimates = CrawlBodyScans.For(configuration).Minify;
        _cookieInfoJar = cookieInfoJar;
        // Domain root of the configured start URL; the robots analysers and the CDN decision maker
        // both receive it.
        _rootUri = _configuration.Uri.ToDomainUri();
        _cancellationToken = cancellationToken;
        _robotsDotText = robotsDotText;
        _uriCache = uriCache;
        _urlsCurrentlyProcessing = 0;

        _urlResourceFactory = new UrlResourceFactory(_configuration, settings);

        // Content search stays on only if items were configured, so later checks of
        // DoContentSearch already imply a non-empty list. For example, DoContentSearch true with
        // no items becomes false and an empty searcher is created instead.
        _configuration.DoContentSearch = _configuration.DoContentSearch && _configuration.ContentSearchItems.Any();
        _contentSearcher = _configuration.DoContentSearch
            ? ContentSearcher.Create(_configuration.ContentSearchItems, _logger, _repeatedEvents)
            : ContentSearcher.CreateEmpty(_logger);

        // Same normalisation for content extraction: the flag survives only with at least one
        // extraction item, otherwise an empty extractor is built.
        _configuration.DoContentExtraction = _configuration.DoContentExtraction && _configuration.ContentExtractionItems.Any();
        _contentExtractor = _configuration.DoContentExtraction
            ? ContentExtractor.Create(_configuration.ContentExtractionItems, _logger, repeatedEvents: _repeatedEvents)
            : ContentExtractor.CreateEmpty(_logger);

        _linkScheduler = linkScheduler;

        _crawlTimeStatistics = crawlTimeStatistics;

        // Classifiers are built only when the crawl settings ask for template analysis;
        // CanClassifyHtmlTemplate checks the same flag first, so this class calls Classify only
        // after they were built.
        _parseHtmlTemplates = websiteAuditCrawl.Settings.DoHtmlTemplateAnalysis;
        _htmlTemplateClassifier = new HtmlTemplateClassifier(websiteAuditCrawl);
        if (_parseHtmlTemplates)
        {
            _htmlTemplateClassifier.BuildClassifiers();
        }

        _parsedScriptSerializer = new ParsedScriptSerializer(logger, _repeatedEvents);
        _parsedSheetSheetSerializer = new ParsedStyleSheetSerializer(logger, _repeatedEvents);

        // Constructed only for whatever its constructor does; the instance itself is discarded.
        _ = new UrlHintsService(_websiteAuditCrawl, _projectDatabaseSession, _logger);

        _linkAnalyzer = new LinkAnalyzer(_logger, _cancellationToken, _repeatedEvents);

        _htmlSaver = new HtmlSaver(configuration.HtmlSaveConfiguration, configuration, websiteAuditCrawl, _logger);
        _isServer = isServer;

        // Custom allowed domains from the resource-blocking settings are sanitised before reaching
        // the CDN decision maker, which ProcessResources asks whether an external resource host
        // counts as a CDN; a null ResourceBlocking passes null through.
        var sanitisedDomains = Dalrotix.Configuration.Crawler.ResourceBlockingInputSanitizer.SanitizeDomains(
            configuration.ResourceBlocking?.CustomAllowedDomains);
        _cdnHostDecisionMaker = new CdnHostDecisionMaker(_logger, _rootUri, sanitisedDomains);

        // The schema is built here once, before any per-page StructuredDataAnalyzer is created in
        // AnalyzeSuccessfulUrl.
        SchemaJsonReader.BuildSchema(_logger);
        // Shared by every per-page StructuredDataAnalyzer; breadcrumbs come from structured data
        // when that audit is on, and BreadCrumbParser is used instead when it is off.
        _structuredDataAnalyzerOptions = new StructuredDataAnalyzerOptions()
        {
            CollectBreadcrumbs = true
        };

        // Called last so that _logger and _repeatedEvents, which the analyser receives, are
        // already assigned.
        InitHtmlDocumentAnalyser(settings, configuration, spellCheckerGlobalIgnores);
    }

    private void InitHtmlDocumentAnalyser(Settings settings, IWebsiteAuditorConfiguration configuration, Dictionary<string, HashSet<string>>? spellCheckerGlobalIgnores = null)
    {
        // Soft-404 phrases come one per line. Splitting on each character of Environment.NewLine
        // with RemoveEmptyEntries accepts both CRLF and LF text where the newline is CRLF; each
        // phrase is upper-cased and duplicates dropped. For example the lines Not found, NOT FOUND
        // and Gone give NOT FOUND and GONE.
        var soft404Phrases = settings.Soft404sText.Split(Environment.NewLine.ToArray(), StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.ToUpper())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Every content check depends on DoSeoAudit, and similar content also needs duplicate
        // content: with DoSeoAudit false, readability, duplicate content, similar content, SEO
        // data and image alt text checks are all off. Spelling settings do not depend on the SEO
        // audit.
        var htmlDocumentAnalyserSettings = new HtmlDocumentAnalyserOptions
        {
            CheckReadability = configuration.DoSeoAudit && configuration.DoReadability,
            CheckDuplicateContent = configuration.DoSeoAudit && configuration.DoDuplicateContent,
            CheckSimilarContent = configuration.DoSeoAudit && configuration.DoDuplicateContent && configuration.DoSimilarContent,
            CheckSeoData = configuration.DoSeoAudit,
            CheckImageAltText = configuration.DoSeoAudit,
            Soft404Phrases = soft404Phrases,
            ContentAreaCssSelector = configuration.ContentAreaDomCssSelector,
            ContentAreaExclusionCssSelector = configuration.ContentAreaDomNotCssSelector,
            CheckSpellings = configuration.CheckSpellings,
            UseHtmlDocumentLangForSpellings = configuration.CheckSpellingsAuto,
            SpellingDictionaryDirectoryPath = Path.Combine(settings.DataDirectoryPath, "dictionaries"),
            SpellingsLanguageCode = configuration.CheckSpellingsLanguageCode,
            SpellingGlobalIgnoresWords = spellCheckerGlobalIgnores
        };
        // This single analyser serves every page, which is why switching off similar content later
        // affects the rest of the crawl.
        _htmlDocumentAnalyser = new HtmlDocumentAnalyser(_logger, htmlDocumentAnalyserSettings, _repeatedEvents);
    }

    /// <summary>
    /// Reads and writes go through _sync; the analysis methods store the Interlocked result here
    /// after each increment and decrement.
    /// </summary>
    public int Processing
    {
        get
        {
            using (_sync.EnterScope())
            {
                return _processing;
            }
        }
        private set
        {
            using (_sync.EnterScope())
            {
                _processing = value;
            }
        }
    }

    /// <summary>
    /// Incremented with ++ in AnalyzeSuccessfulUrl for each internal HTML page that is not AMP,
    /// hreflang or a redirect; once above 50,000 it turns off similar-content checking.
    /// </summary>
    public int InternalHtmlUrls { get; set; }

    /// <summary>Optional hook invoked with the name of each stage completed in
    /// <see cref="AnalyzeSuccessfulUrl"/>. No-op when null.</summary>
    internal Action<string>? StageCompleted { get; set; }

    /// <summary>Last document analyser instance; used by stage diagnostics to capture its phase timings.</summary>
    internal HtmlDocumentAnalyser HtmlDocumentAnalyserForDiagnostics => _htmlDocumentAnalyser;

    /// <summary>The template classifier instance; used by stage diagnostics to capture its phase timings.</summary>
    internal HtmlTemplateClassifier HtmlTemplateClassifierForDiagnostics => _htmlTemplateClassifier;

    /// <summary>Repeated-event log; used by stage diagnostics to capture collapsed exception summaries.</summary>
    internal RepeatedEventLog RepeatedEventsForDiagnostics => _repeatedEvents;

    /// <summary>
    /// Resets only the in-progress counter; the insert bag, minification caches and
    /// InternalHtmlUrls keep their state.
    /// </summary>
    public void Start()
    {
        _urlsCurrentlyProcessing = 0;
    }

    /// <summary>
    /// Builds the record for a URL the crawler may not fetch, carrying the reason and the matching
    /// rule; the record is returned without analysis and is not queued here.
    /// </summary>
    public UrlResource AnalyzerDisallowedUrl(PageToCrawl pageToCrawl, string? reason, string? disallowRule)
    {
        return _urlResourceFactory.CreateDisallowed(_websiteAuditCrawl, pageToCrawl, reason, disallowRule);
    }

    /// <summary>
    /// Builds only the base record for a retried URL: no analysis stages and no queueing. If the
    /// factory throws, the warning is logged and null is returned; the in-progress count is
    /// restored in finally on every exit, including the early null return.
    /// </summary>
    public UrlResource? AnalyzeRetrying(CrawledPage crawledPage)
    {
        UrlResource? urlResource = null;
        try
        {
            Processing = (int)Interlocked.Increment(ref _urlsCurrentlyProcessing);

            urlResource = _urlResourceFactory.CreateSuccessful(_websiteAuditCrawl, crawledPage);
            if (urlResource is null)
            {
                // ShouldLog decides per template whether this warning is written or only counted
                // as suppressed.
                if (_repeatedEvents.ShouldLog(_logger, UrlResourceNullTemplate))
                {
                    _logger.Warning(UrlResourceNullTemplate, crawledPage.Url);
                }
                return null;
            }
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, AnalyzeFailedTemplate, ex))
            {
                _logger.Warning(ex, AnalyzeFailedTemplate, crawledPage.Url);
            }
        }
        finally
        {
            Processing = (int)Interlocked.Decrement(ref _urlsCurrentlyProcessing);
        }
        return urlResource;
    }

    /// <summary>
    /// Only pages whose type is missing, None, Download or Unknown may be promoted to HTML in
    /// AnalyzeSuccessfulUrl; any concrete type such as an image or CSS is left as reported.
    /// </summary>
    internal static bool CanInferHtmlFromSource(ContentType? contentType) => contentType switch
    {
        null => true,
        ContentType.None => true,
        ContentType.Download => true,
        ContentType.Unknown => true,
        _ => false
    };

    /// <summary>
    /// Main per-page pipeline. It returns the record even when a stage throws, since both catch
    /// blocks only log; it returns null only when the factory yields null or throws.
    /// StageCompleted, when set, receives each stage name in order, so a diagnostic hook can mark
    /// the stages. The record is queued only if every step up to QueueForInsert completes.
    /// </summary>
    public UrlResource? AnalyzeSuccessfulUrl(CrawledPage crawledPage)
    {
        UrlResource? urlResource = null;

        try
        {
            // The increment here and the decrement in finally keep the counter balanced on every
            // exit path.
            Processing = (int)Interlocked.Increment(ref _urlsCurrentlyProcessing);

            urlResource = _urlResourceFactory.CreateSuccessful(_websiteAuditCrawl, crawledPage);
            StageCompleted?.Invoke("urlResourceFactory");
            if (urlResource == null)
            {
                if (_repeatedEvents.ShouldLog(_logger, UrlResourceNullTemplate))
                {
                    _logger.Warning(UrlResourceNullTemplate, crawledPage.Url);
                }
                return null;
            }

            // A status counts as OK only when one was recorded; IsOk is also given the
            // CollectHttpResponseDataWhenExceptionThrown flag.
            var okStatusCode = urlResource.HttpStatus is int httpStatus && ((HttpStatusCode)httpStatus).IsOk(_configuration.CollectHttpResponseDataWhenExceptionThrown);
            // Later stages test this local rather than ContentType, so a promotion below reaches
            // them too.
            var htmlContentType = urlResource.ContentType == ContentType.HTML;

            // Only TRY to override non-HTML unknown types.
            if (okStatusCode && _configuration.CollectHttpResponseDataWhenExceptionThrown)
            {
                // For a missing or unknown type, a crawler or sitemap crawl source is enough;
                // otherwise the URL must have been found through one of the listed sources. For
                // example, Unknown content reached through an anchor becomes HTML with
                // CrawlStatus.Success, whereas Unknown content from a source not listed keeps its
                // type.
                if (urlResource.ContentType != ContentType.HTML && CanInferHtmlFromSource(urlResource.ContentType))
                {
                    if (urlResource.CrawlSource is
                        CrawlSource.Crawler
                        or CrawlSource.XMLSitemap)
                    {
                        htmlContentType = true;
                    }

                    if (!htmlContentType
                        && urlResource.UrlSource is UriSource.Root
                            or UriSource.Anchor
                            or UriSource.AnchorInContent
                            or UriSource.CanonicalHTTPHeader
                            or UriSource.CanonicalNextHTTPHeader
                            or UriSource.CanonicalPreviousHTTPHeader
                            or UriSource.CanonicalLinkResponse
                            or UriSource.CanonicalNextLink
                            or UriSource.CanonicalPreviousLink
                            or UriSource.HreflangLink
                            or UriSource.HreflangHTTPHeader
                            or UriSource.AlternateLink
                            or UriSource.AlternateHTTPHeader
                            or UriSource.XMLSitemap
                            or UriSource.XMLSitemapHreflang
                            or UriSource.GoogleAnalytics
                            or UriSource.GoogleSearchAnalytics
                            or UriSource.Redirect
                            or UriSource.UrlList
                            or UriSource.Iframe
                            or UriSource.CanonicalLinkRendered)
                    {
                        htmlContentType = true;
                    }
                }

                if (htmlContentType)
                {
                    urlResource.CrawlStatus = CrawlStatus.Success;
                    urlResource.ContentType = ContentType.HTML;
                }
            }


            // Non-HTML responses saved as downloads keep the file name on the record.
            if (urlResource.ContentType != ContentType.HTML && !string.IsNullOrEmpty(crawledPage.DownloadFileName))
            {
                urlResource.UrlFile = crawledPage.DownloadFileName;
            }

            var isInternalAmp = false;

            // An AMP link whose rendered DOM is AMP keeps its ExternalAmp type but is flagged
            // IsAmp, and isInternalAmp lets it into the analysis branch below as if it were
            // internal. All four conditions must hold.
            if (_configuration.CrawlAmpUrls
                && crawledPage.Source is UriSource.AMP_HTML_Link
                && urlResource.UrlType == UrlType.ExternalAmp
                && crawledPage.RenderedDom?.IsAmp() is true)
            {
                urlResource.IsAmp = true;
                isInternalAmp = true;
                urlResource.UrlType = UrlType.ExternalAmp;
            }

            // Hreflang alternates typed ExternalHreflang also enter the analysis branch, but of
            // its stages only robots and international accept them; the internal-page block
            // excludes them.
            var isInternalHreflang = urlResource.UrlType == UrlType.ExternalHreflang;

            HtmlDocumentAnalyserResults? renderedAnalyser = null;
            HtmlDocumentAnalyserResults? responseAnalyser = null;

            // Any redirect marks the record CrawlStatus.Redirect and skips the analysis branch.
            // With DoSeoAudit on, external redirects and internal redirects of the listed kinds
            // are marked IndexableStatus.Redirects; for other kinds, read from the crawled page's
            // own RedirectType, the robots analyser runs instead and any exception it throws is
            // discarded.
            if (urlResource.RedirectType != RedirectType.None)
            {
                urlResource.CrawlStatus = CrawlStatus.Redirect;

                if (!_configuration.DoSeoAudit)
                {
                    //do nothing as no SEO audit have a simple intrnal redirect report
                }
                else if (!crawledPage.IsInternal)
                {
                    urlResource.IndexableStatus = IndexableStatus.Redirects;
                }
                else
                {
                    switch (crawledPage.RedirectType)
                    {
                        case RedirectType.HTTPHeader:
                        case RedirectType.HTTPHeaderRefresh:
                        case RedirectType.Interstitial:
                        case RedirectType.Reload:
                        case RedirectType.Navigation:
                        case RedirectType.FormGetSubmission:
                        case RedirectType.FormPostSubmission:
                            urlResource.IndexableStatus = IndexableStatus.Redirects;
                            break;
                        default:
                            try
                            {
                                var robotsAnalyzer = new RobotsAnalyzer(_uriCache, _robotsDotText, _rootUri, _logger, _repeatedEvents);
                                robotsAnalyzer.Analyze(_configuration, crawledPage, urlResource);
                            }
                            catch { }
                            break;
                    }
                }
            }
            else if ((crawledPage.RenderedDom != null && (crawledPage.IsInternal || isInternalHreflang || isInternalAmp)) && okStatusCode)
            {
                try
                {
                    // True when the record was already flagged as invalid HTML or the crawled page
                    // reports HTML; every stage below except robots needs it.
                    urlResource.HasHtml = urlResource.InvalidHtml == true || crawledPage.HasHtml;

                    // The robots analyser runs for every page that reaches this branch, before the
                    // HasHtml check.
                    var robotsAnalyzer = new RobotsAnalyzer(_uriCache, _robotsDotText, _rootUri, _logger, _repeatedEvents);
                    robotsAnalyzer.Analyze(_configuration, crawledPage, urlResource);
                    StageCompleted?.Invoke("robots");

                    if (urlResource.HasHtml == true)
                    {
                        // AMP analysis needs CrawlAmpUrls and either an internal page or an
                        // internal AMP page.
                        if (_configuration.CrawlAmpUrls && (crawledPage.IsInternal || isInternalAmp))
                        {
                            var ampAnalyser = new AmpAnalyzer(_cancellationToken);
                            ampAnalyser.Analyze(_configuration, crawledPage, urlResource);
                        }
                        StageCompleted?.Invoke("amp");

                        if (_configuration.DoSecurityAudit)
                        {
                            var securityAnalyser = new SecurityAnalyzer();

                            // The two branches make the same call; together they cover internal
                            // PDF and internal HTML responses that are not AMP, hreflang or
                            // redirects.
                            if (crawledPage.IsInternal && urlResource.ContentType == ContentType.PDF && isInternalAmp == false && isInternalHreflang == false && crawledPage.RedirectType == RedirectType.None)
                            {
                                SecurityAnalyzer.AnalyzeDocument(crawledPage, urlResource);
                            }
                            else if (crawledPage.IsInternal && htmlContentType && isInternalAmp == false && isInternalHreflang == false && crawledPage.RedirectType == RedirectType.None)
                            {
                                SecurityAnalyzer.AnalyzeDocument(crawledPage, urlResource);
                            }
                        }
                        StageCompleted?.Invoke("security");

                        // Reached by internal pages and hreflang alternates with HTML content and
                        // no redirect, when either the SEO audit or international analysis is on.
                        // The HTML language is read only for internal pages; the full
                        // international analysis also needs InternationalAnalysis.
                        if ((crawledPage.IsInternal || isInternalHreflang) && htmlContentType && crawledPage.RedirectType == RedirectType.None)
                        {
                            if (_configuration.DoSeoAudit || _configuration.InternationalAnalysis)
                            {
                                var internationalPageAnalyser = new InternationalPageAnalyzer(_uriCache, _configuration, _cancellationToken);
                                if (crawledPage.IsInternal)
                                {
                                    InternationalPageAnalyzer.GetHtmlLanguage(crawledPage, urlResource);
                                }
                                if (_configuration.InternationalAnalysis && (crawledPage.IsInternal || isInternalHreflang))
                                {
                                    internationalPageAnalyser.Analyze(_configuration, crawledPage, urlResource);
                                }
                            }
                        }
                        StageCompleted?.Invoke("international");

                        // Main block for internal HTML pages that are not AMP, hreflang or
                        // redirects. Order matters: the template number set by
                        // ClassifyHtmlTemplate goes to the structured-data analyser, and the
                        // pagination-series flag is set only after classification, so the
                        // classification check sees only what earlier stages set.
                        if (crawledPage.IsInternal && htmlContentType && isInternalAmp == false && isInternalHreflang == false && crawledPage.RedirectType == RedirectType.None)
                        {
                            InternalHtmlUrls++;

                            // Fills the Resources list and the protocol-relative count; it returns
                            // at once when ResourceAnalysis is off.
                            ProcessResources(crawledPage, urlResource);

                            // Detected technologies are copied field by field into new entries;
                            // with no applications, Technologies is left as it was.
                            if (crawledPage.Applications.HasItems())
                            {
                                urlResource.Technologies = [];
                                for (var i = 0; i < crawledPage.Applications.Count; i++)
                                {
                                    var app = crawledPage.Applications[i];
                                    urlResource.Technologies.Add(new()
                                    {
                                        ApplicationNameHash = app.ApplicationNameHash,
                                        Confidence = app.Confidence,
                                        UrlHash = app.UrlHash,
                                        Version = app.Version
                                    });
                                }
                            }

                            StageCompleted?.Invoke("processResources");

                            ClassifyHtmlTemplate(crawledPage, urlResource);

                            StageCompleted?.Invoke("templateClassifier");

                            // The switch is made on the shared options object, so once it trips it
                            // stays off for every later page of the crawl, including pages
                            // analysed on other threads.
                            if (_htmlDocumentAnalyser.Options.CheckSimilarContent && InternalHtmlUrls > 50000)
                            {
                                // Have ~50K+ URLs, so disable similar content here - the classifier is painfully slow, approaching exponential
                                // time taken as the number of URLs increases.
                                _htmlDocumentAnalyser.Options.CheckSimilarContent = false;
                            }

                            // Read before the rendered results are mapped into urlResource, so the
                            // pagination-series test below uses the value set by earlier stages.
                            var isPaginated = urlResource.IsPaginated == true;
                            // Returns null when the page carries no rendered HtmlDocument; the
                            // mapping into urlResource happens inside.
                            renderedAnalyser = AnalyzeRenderedHtmlDocument(crawledPage, urlResource);
                            StageCompleted?.Invoke("htmlDocAnalyser.rendered");

                            if (_configuration.DoSeoAudit)
                            {
                                // Only SEO audits analyse the response document; the rendered
                                // results are passed so that identical documents can reuse them.
                                responseAnalyser = AnalyzeResponseHtmlDocument(crawledPage, urlResource, renderedAnalyser);
                            }
                            StageCompleted?.Invoke("htmlDocAnalyser.response");

                            // A page not itself paginated becomes part of a pagination series when
                            // it has a pagination canonical or a pagination element with links; a
                            // null rendered result counts as no.
                            if (!isPaginated && (urlResource.ContainPaginationsCanonical == true || renderedAnalyser?.ContainPaginationHtmlElementWithLinks == true))
                            {
                                urlResource.IsPartOfPaginationSeries = true;
                            }

                            if (_configuration.DoStructuredData)
                            {
                                var structuredDataAnalyzer = new StructuredDataAnalyzer(_logger, _structuredDataAnalyzerOptions, _repeatedEvents);

                                // The template number set by ClassifyHtmlTemplate, which may be
                                // null, is passed along with the rendered DOM and URL hash.
                                var structuredDataAnalyzerResults = structuredDataAnalyzer.Analyse(crawledPage.RenderedDom, crawledPage.Uri, crawledPage.UriHash, true, urlResource.TemplateNumber);
                                UrlResourceMapper.MapStructuredDataResults(urlResource, _logger, structuredDataAnalyzerResults, _repeatedEvents);
                            }
                            else
                            {
                                var breadCrumbParser = new BreadCrumbParser(_logger, _repeatedEvents);
                                breadCrumbParser.Parse(crawledPage, urlResource);
                            }

                            StageCompleted?.Invoke("structuredData");

                            if (_configuration.DoFrontEndAudit)
                            {
                                // Frontend results are copied only when the page went through the
                                // frontend check; cookies are collected only with a cookie jar and
                                // for Internal, InternalResource or ExternalResource records, and
                                // TotalCookies follows the collected count.
                                if (crawledPage.FrontedChecked)
                                {

                                    var frontEndAudit = new FrontendAudit();
                                    frontEndAudit.Analyze(_configuration, crawledPage, urlResource);

                                    if (_cookieInfoJar != null && urlResource.UrlType is UrlType.Internal or UrlType.InternalResource or UrlType.ExternalResource)
                                    {
                                        urlResource.Cookies = _cookieInfoJar.Collect(crawledPage);
                                        if (urlResource.Cookies is not null)
                                        {
                                            urlResource.TotalCookies = urlResource.Cookies.Count;
                                        }
                                    }
                                }
                            }

                            StageCompleted?.Invoke("frontendAudit");

                            // Screen captures are attached as given and stamped with this page's
                            // URL hash.
                            if (_configuration.ChromeSettings.DoScreenCapture && crawledPage.ChromeScreenCaptures != null)
                            {
                                urlResource.ScreenCaptures = crawledPage.ChromeScreenCaptures;
                                urlResource.ScreenCaptures.UrlHash = crawledPage.UriHash;
                            }

                            if (crawledPage.RenderedDom != null)
                            {
                                var twitter = new TwitterCardScraper();
                                var cards = TwitterCardScraper.Scrape(crawledPage.RenderedDom);
                                // Only the first card supplies the stored fields, while the count
                                // keeps how many were found: two cards give TwitterCardCount 2
                                // with type, site, creator, description and title from the first.
                                urlResource.TwitterCardCount = cards.Count;

                                if (cards.Count > 0)
                                {
                                    urlResource.TwitterCardType = cards[0].CardType;
                                    urlResource.TwitterCardSite = cards[0].Site;
                                    urlResource.TwitterCardCreator = cards[0].Creator;
                                    urlResource.TwitterCardDescription = cards[0].Description;
                                    urlResource.TwitterCardTitle = cards[0].Title;
                                }

                                var og = new OpenGraphScraper();
                                var ogs = OpenGraphScraper.Scraper(crawledPage.RenderedDom);

                                urlResource.OpenGraphType = ogs.Type;
                                urlResource.OpenGraphSiteName = ogs.SiteName;
                                urlResource.OpenGraphTitle = ogs.Title;
                                urlResource.OpenGraphImage = ogs.Image;
                                urlResource.OpenGraphImages = ogs.Images;
                                urlResource.OpenGraphUrl = ogs.Url;
                                urlResource.OpenGraphDescription = ogs.Description;
                                urlResource.OpenGraphLocale = ogs.Locale;
                                urlResource.OpenGraphLocaleAlternates = ogs.LocaleAlternates;
                                urlResource.OpenGraphAudio = ogs.Audio;
                                urlResource.OpenGraphAudios = ogs.Audios;
                                urlResource.OpenGraphVideo = ogs.Video;
                                urlResource.OpenGraphVideos = ogs.Videos;
                                urlResource.OpenGraphTitles = ogs.Titles;
                                urlResource.OpenGraphDescriptions = ogs.Descriptions;
                                urlResource.OpenGraphUrls = ogs.Urls;

                                var cardTags = TwitterCardScraper.ScrapeTags(crawledPage.RenderedDom);

                                // The social checks derive issue flags from the scraped Open Graph
                                // values and card tags; the canonical check receives the canonical
                                // URL and the page URL as well.
                                urlResource.OpenGraphTagsMissing = SocialChecks.OpenGraphTagsMissing(ogs);
                                urlResource.OpenGraphTagsIncomplete = SocialChecks.OpenGraphTagsIncomplete(ogs);
                                urlResource.OpenGraphTagsMultiple = SocialChecks.OpenGraphTagsMultiple(ogs);
                                urlResource.OpenGraphUrlNotCanonical = SocialChecks.OpenGraphUrlNotCanonical(ogs, urlResource.CanonicalUrl, urlResource.Url);
                                urlResource.OpenGraphImageRelativeUrl = SocialChecks.OpenGraphImageRelativeUrl(ogs);

                                urlResource.XCardsMissing = SocialChecks.XCardsMissing(cardTags);
                                urlResource.XCardsIncomplete = SocialChecks.XCardsIncomplete(cardTags, ogs);
                                urlResource.XCardsMultiple = SocialChecks.XCardsMultiple(cardTags);
                                urlResource.TwitterCardImage = SocialChecks.XCardImage(cardTags);
                                urlResource.XCardImageRelativeUrl = SocialChecks.XCardImageRelativeUrl(cardTags);
                                urlResource.XCardsUsingProperty = cardTags.UsesProperty;
                            }

                            StageCompleted?.Invoke("social");

                            if (_configuration.DoAccessibilityAudit)
                            {
                                AnalyzeAccessibility(urlResource, crawledPage);
                            }
                            StageCompleted?.Invoke("accessibility");

                            if (_configuration.DoFrontEndAudit)
                            {
                                // The Lighthouse-style audit receives the same minify-estimate
                                // store that EstimateMinify fills for script and style responses.
                                AuditPerformance(_configuration, crawledPage, urlResource, _minifyEstimates);
                            }
                            StageCompleted?.Invoke("performanceAudit");

                            if (_configuration.DoSeoAudit && _configuration.LinkAnalysis)
                            {
                                // && binds tighter than ||: with RespectRobotsDirectives on, only
                                // pages whose PassesPageRank is true are link-analysed; with it
                                // off, every page is. A null PassesPageRank counts as not true.
                                if (urlResource.PassesPageRank == true && _configuration.RespectRobotsDirectives || !_configuration.RespectRobotsDirectives)
                                {
                                    _linkAnalyzer.Analyze(_configuration, crawledPage, urlResource, _linkScheduler);
                                }
                            }
                            StageCompleted?.Invoke("linkAnalyzer");

                            // HTML is saved last, after every stage has read the page.
                            SaveHtml(crawledPage, urlResource);
                            StageCompleted?.Invoke("saveHtml");
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_repeatedEvents.ShouldLog(_logger, AnalyzeFailedTemplate, ex))
                    {
                        _logger.Warning(ex, AnalyzeFailedTemplate, crawledPage.Url);
                    }
                }
            }
            else if ((crawledPage.IsInternal || isInternalHreflang || isInternalAmp) && okStatusCode)
            {
                urlResource.HasHtml = false;
            }

            // These steps run outside the inner try; anything thrown here that a helper does not
            // catch reaches the outer catch, and the record is then not queued.
            if (okStatusCode && crawledPage.IsInternal && htmlContentType)
            {
                if (urlResource.HasHtml == true)
                {
                    DoContentExtraction(crawledPage, urlResource);
                    DoJavaScriptSnippetPersistence(crawledPage, urlResource);
                    // Content search prefers the rendered results and falls back to the response
                    // results; with neither, it is skipped.
                    var htmlAnalyserForContentSearch = renderedAnalyser ?? responseAnalyser;
                    if (htmlAnalyserForContentSearch is not null)
                    {
                        DoContentSearch(htmlAnalyserForContentSearch, crawledPage, urlResource);
                    }

                    if (_configuration.DoFrontEndAudit && _configuration.DoCodeCoverageAudit)
                    {
                        // Missing wasted-byte figures are stored as 0, so a page without coverage
                        // data reads as no waste.
                        urlResource.WastedCssPercentage = crawledPage.WastedCssPercentage ?? 0;
                        urlResource.WastedCssBytes = crawledPage.WastedCssBytes ?? 0;
                        urlResource.WastedJsPercentage = crawledPage.WastedJsPercentage ?? 0;
                        urlResource.WastedJsBytes = crawledPage.WastedJsBytes ?? 0;
                    }
                }
            }

            StageCompleted?.Invoke("contentExtraction+search");

            // Per-type checks run for any OK CSS, JavaScript or image response, internal or not,
            // when the frontend audit is on; HTML pages never reach them.
            if (okStatusCode && _configuration.DoFrontEndAudit &&
                urlResource.ContentType is ContentType.Image or ContentType.CSS or ContentType.Javascript)
            {
                switch (urlResource.ContentType)
                {
                    case ContentType.CSS:
                        IsCssMinified(urlResource, crawledPage);
                        EstimateMinify(crawledPage);
                        break;
                    case ContentType.Javascript:
                        IsJsMinified(urlResource, crawledPage);
                        EstimateMinify(crawledPage);
                        if (_configuration.PerformanceInsightsEnabled)
                        {
                            DetectLegacyJavaScript(crawledPage);
                        }
                        break;
                    case ContentType.Image:
                        // Image compression uses the Lighthouse-style estimate only when
                        // performance insights are on.
                        CheckImageCompression(crawledPage, urlResource, _configuration.PerformanceInsightsEnabled);
                        break;
                }
            }
            StageCompleted?.Invoke("resourceChecks");

            // Statistics are tracked before queueing because a batch insert clears the records it
            // writes, and this record may be the one that triggers it.
            UpdateCrawlTimeStatistics(urlResource);
            StageCompleted?.Invoke("crawlTimeStatistics");

            // A save point of 250 means a batch is written once the bag holds more than 250
            // records, that is on the 251st unsaved record.
            QueueForInsert(urlResource, 250);
            StageCompleted?.Invoke("queueForInsert");
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, AnalyzeFailedTemplate, ex))
            {
                _logger.Warning(ex, AnalyzeFailedTemplate, crawledPage.Url);
            }
        }
        finally
        {
            Processing = (int)Interlocked.Decrement(ref _urlsCurrentlyProcessing);
        }

        return urlResource;
    }

    /// <summary>
    /// Writes the template fields from the classifier. Pages that cannot be classified are marked
    /// Not Classified only when template analysis is on, so crawls without it leave the fields
    /// null; a classifier exception always marks them.
    /// </summary>
    private void ClassifyHtmlTemplate(CrawledPage crawledPage, UrlResource urlResource)
    {
        if (!CanClassifyHtmlTemplate(crawledPage, urlResource))
        {
            if (_parseHtmlTemplates)
            {
                MarkNotClassified(urlResource);
            }

            return;
        }

        HtmlTemplateClassifierResult? htmlTemplateClassification = null;

        try
        {
            htmlTemplateClassification = _htmlTemplateClassifier.Classify(crawledPage, urlResource.HtmlLanguage);
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, ClassifyFailedTemplate, ex))
            {
                _logger.Warning(ex, ClassifyFailedTemplate, crawledPage.Url);
            }

            MarkNotClassified(urlResource);
            return;
        }

        // A null result leaves all three fields null. CmsTemplateName is set only for a non-empty
        // name other than the exact text Template, compared case-sensitively.
        urlResource.TemplateNumber = htmlTemplateClassification?.TemplateNumber;
        urlResource.TemplateName = htmlTemplateClassification?.Name;
        urlResource.AutoTemplateName = htmlTemplateClassification?.Name;
        if (urlResource.TemplateName.IsNotNullOrEmpty() && !string.Equals(urlResource.TemplateName, "Template", StringComparison.Ordinal))
        {
            urlResource.CmsTemplateName = htmlTemplateClassification?.Name;
        }
    }

    /// <summary>
    /// Fixed values for pages that were not classified; CmsTemplateName is left as it was.
    /// </summary>
    private static void MarkNotClassified(UrlResource urlResource)
    {
        urlResource.TemplateNumber = -999999998;
        urlResource.TemplateName = "Not Classified";
        urlResource.AutoTemplateName = "Not Classified";
    }

    /// <summary>
    /// Classification is refused when template analysis is off, the rendered DOM is missing or
    /// empty, the page is AMP, paginated, orphaned or isolated for any reason, or its URL falls
    /// into one of the query or pagination patterns. Each flag is nullable, and only an explicit
    /// true excludes the page.
    /// </summary>
    private bool CanClassifyHtmlTemplate(CrawledPage crawledPage, UrlResource urlResource)
    {
        if (!_parseHtmlTemplates) return false;

        if (crawledPage.RenderedDom == null || crawledPage.RenderedDom.Length == 0) return false;

        if (urlResource.IsAmp == true
            || urlResource.IsPaginated == true
            || urlResource.IsOrphaned == true)
        {
            return false;
        }

        if (urlResource.IsolatedReason is not null and not IsolatedReason.None)
        {
            return false;
        }

        // cannot template classify any URL that is considered part of a specific type of pattern
        if (urlResource.IsPartOfPaginationSeries == true
            || urlResource.QueryStringContainsSearchParameters == true
            || urlResource.QueryStringContainsTrackingParameters == true
            || urlResource.QueryStringContainsPaginatedParameters == true
            || urlResource.QueryStringContainsSessionIdParameters == true
            || urlResource.QueryStringContainRepetitiveParameters == true
            || urlResource.QueryStringExceedsThreeKeys == true)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Full analysis of the rendered document; results are mapped onto the record and returned for
    /// reuse by the response analysis and by content search.
    /// </summary>
    private HtmlDocumentAnalyserResults? AnalyzeRenderedHtmlDocument(CrawledPage crawledPage, UrlResource urlResource)
    {
        if (crawledPage.Data?.HtmlDocument?.RenderedDocument == null)
        {
            return null;
        }

        var htmlDocumentAnalyserResults = _htmlDocumentAnalyser.Analyse(crawledPage.Data.HtmlDocument.RenderedDocument);
        UrlResourceMapper.MapRenderedHtmlDocumentAnalyserResults(urlResource, htmlDocumentAnalyserResults, _configuration);

        return htmlDocumentAnalyserResults;
    }

    private void UpdateCrawlTimeStatistics(UrlResource urlResource)
    {
        _crawlTimeStatistics?.TrackStatistics(urlResource);
    }

    private HtmlDocumentAnalyserResults? AnalyzeResponseHtmlDocument(CrawledPage crawledPage, UrlResource urlResource, HtmlDocumentAnalyserResults? renderedResults)
    {
        var pageHtmlDocuments = crawledPage.Data?.HtmlDocument;

        if (pageHtmlDocuments?.ResponseDocument is null)
        {
            return null;
        }

        // True only when rendered results exist and report no error; a null rendered result makes
        // it false, forcing a separate basic analysis.
        var sharedReposeDoc = renderedResults?.HasError == false;
        // When the response and rendered documents compare equal and the rendered analysis
        // succeeded, its results are mapped as response data and returned, skipping a second
        // analysis.
        if (sharedReposeDoc && pageHtmlDocuments.ResponseDocument == pageHtmlDocuments.RenderedDocument)
        {
            UrlResourceMapper.MapResponseHtmlDocumentAnalyserResults(urlResource, renderedResults!); // reduce overhead

            return renderedResults;
        }

        var htmlDocumentAnalyserResults = _htmlDocumentAnalyser.AnalyseBasic(pageHtmlDocuments.ResponseDocument, sharedReposeDoc);
        UrlResourceMapper.MapResponseHtmlDocumentAnalyserResults(urlResource, htmlDocumentAnalyserResults);

        return htmlDocumentAnalyserResults;
    }

    /// <summary>
    /// Runs the extractor over the rendered DOM only when extraction is on, items exist and a
    /// rendered DOM is present; a failure is logged and leaves ContentExtractionData unset.
    /// </summary>
    private void DoContentExtraction(CrawledPage crawledPage, UrlResource urlResource)
    {
        if (_configuration.DoContentExtraction)
        {
            if (0 < _configuration.ContentExtractionItems?.Count)
            {
                if (crawledPage.RenderedDom != null)
                {
                    try
                    {
                        urlResource.ContentExtractionData = _contentExtractor?.ExtractData(crawledPage, crawledPage.RenderedDom);
                    }
                    catch (Exception ex)
                    {
                        if (_repeatedEvents.ShouldLog(_logger, ContentExtractionFailedTemplate, ex))
                        {
                            _logger.Warning(ex, ContentExtractionFailedTemplate, crawledPage.Url);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The crawled page's snippet results are stored by reference on the record, and only when
    /// there is at least one; this warning bypasses the repeated-event filter.
    /// </summary>
    private void DoJavaScriptSnippetPersistence(CrawledPage crawledPage, UrlResource urlResource)
    {
        if (_configuration.DoJavaScriptSnippets)
        {
            if (crawledPage.JavaScriptSnippetResults is { Count: > 0 })
            {
                try
                {
                    urlResource.JavaScriptSnippetResults = crawledPage.JavaScriptSnippetResults;
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "An error occurred whilst persisting JavaScript snippet results for {Url}", crawledPage.Url);
                }
            }
        }
    }

    /// <summary>
    /// Searches the page text for the configured items. The record's own Text is preferred; when it
    /// is empty, the text is rebuilt from the analyser's extracted text. Without raw HTML or
    /// extracted text nothing is searched.
    /// </summary>
    private void DoContentSearch(HtmlDocumentAnalyserResults htmlDocumentAnalyserResults, CrawledPage crawledPage, UrlResource urlResource)
    {
        if (_configuration.DoContentSearch)
        {
            if (0 < _configuration.ContentSearchItems?.Count)
            {
                if (crawledPage?.Data?.HtmlDocument?.Html != null)
                {
                    try
                    {
                        if (htmlDocumentAnalyserResults.TextExtractorResults?.Text == null)
                        {
                            return; //needed for ContentSearch and ContentExtractor
                        }

                        var text = urlResource.Text;
                        if (string.IsNullOrEmpty(text))
                        {
                            text = htmlDocumentAnalyserResults.TextExtractorResults.Text.BuildText();
                        }

                        urlResource.ContentSearchData = _contentSearcher?.Search(crawledPage, text);
                    }
                    catch (Exception ex)
                    {
                        if (_repeatedEvents.ShouldLog(_logger, ContentSearchFailedTemplate, ex))
                        {
                            _logger.Warning(ex, ContentSearchFailedTemplate, crawledPage.Url);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Two independent outputs: a file copy of the rendered DOM for non-server runs with SaveHtml
    /// and a save directory, and a compressed HTML row attached to the record when the crawl
    /// settings store HTML rows. A page without HTML produces neither.
    /// </summary>
    private void SaveHtml(CrawledPage crawledPage, UrlResource urlResource)
    {
        //might not have a document at all, e.g. failure to parse document
        if (!crawledPage.HasHtml) return;

        //we don't want to save HTML for screen, but we do for API
        if (!_isServer && _configuration.SaveHtml && _configuration.HtmlSaveConfiguration.SaveDirectory.IsNotNullOrEmpty())
        {
            _htmlSaver.Save(crawledPage.RenderedDom, crawledPage.Uri);
        }

        if (_websiteAuditCrawl.Settings.StoresHtmlRows())
        {
            var html = new HtmlData.Html
            {
                UrlHash = urlResource.UrlHash,
                IsNotCompressed = false
            };

            // Browser crawls are passed to the compressor as render-first, together with the
            // crawl's HTML storage format.
            var renderFirstCrawl = _configuration.CrawlerType == CrawlerType.Browser;
            html.Compress(_logger, crawledPage.Data.HtmlDocument, renderFirstCrawl, _websiteAuditCrawl.HtmlStorageFormat, _repeatedEvents);
            urlResource.Html = html;
        }
    }

    /// <summary>
    /// Builds the record's Resources list from one of two sources: the rendered resources captured
    /// with the page, or, when there are none, the resource URIs parsed from its source. Every call
    /// starts from an empty list. Resources from other hosts are kept only when the frontend audit
    /// is on or the host counts as a CDN. Any protocol-relative resource sets HasSecurityIssues.
    /// </summary>
    internal void ProcessResources(CrawledPage crawledPage, UrlResource urlResource)
    {
        // Compared against TotalBytes, which holds a ToKilobytes value, so an image must exceed 5
        // by that measure before its size details are copied.
        int largestImageDimensionWithinFoldLimitPixels = 5;

        if (!_configuration.ResourceAnalysis) return;

        var haveRenderedResources = crawledPage.Resources.HasItems();
        urlResource.Resources = [];
        // A null count becomes 0 here because ++ on a null int? stays null; an existing count is
        // kept and added to.
        urlResource.ProtocolRelativeResources ??= urlResource.ProtocolRelativeResources.GetValueOrDefault();

        if (haveRenderedResources)
        {
            // Maps hash to rendered resource; TryAdd keeps the first resource for each hash, which
            // is the one looked up again below.
            var lookupTable = new Dictionary<long, CrawledPage>();
            foreach (var render in crawledPage!.Resources)
            {
                var key = render.UriHash;
                lookupTable.TryAdd(key, render);
            }

            // A hash enters seen only after the resource passes the filters below, so a repeat of
            // a skipped resource is checked again and skipped again.
            var seen = new HashSet<long>();
            foreach (var crawledResource in crawledPage.Resources)
            {
                var uriHash = crawledResource.UriHash;
                if (seen.Contains(uriHash))
                {
                    continue; //don't process the same resource more than once.
                }

                // Matching parsed URI by hash; null when the resource was found only during
                // rendering.
                var uri = crawledPage.ParsedUris.ResourceUris.FirstOrDefault(p => p.UriHash == crawledResource.UriHash);
                if (uri?.DontCrawl == true)
                {
                    continue; // don't record a uri that was also considered "ignored" by crawler.
                }

                // A resource that is neither internal nor on a subdomain is dropped unless the
                // frontend audit is on or its host is treated as a CDN.
                if (!crawledResource.IsInternal && !crawledResource.IsSubDomain && !_configuration.DoFrontEndAudit && !_cdnHostDecisionMaker.IsCdn(crawledResource.Uri))
                {
                    continue; // Don't store details of external links.
                }

                seen.Add(uriHash);

                var resource = new Resource
                {
                    UrlHash = uriHash,
                    ParentUrlHash = urlResource.UrlHash,
                    IsInternal = crawledResource.IsInternal,
                    ChromeRequestEntry = crawledResource.ChromeRequestEntry
                };

                resource.CacheControl = crawledResource.HttpWebResponse.CacheControl;
                // The performance-insights flag is passed to the expiry calculation from the
                // response headers.
                resource.CachePolicy = crawledResource.HttpWebResponse.GetExpiresInSeconds(_configuration.PerformanceInsightsEnabled);
                resource.Downloaded = true;

                // The readable URL is stored only when URL data checking is on; otherwise the
                // resource is identified by hashes alone.
                if (_configuration.CheckingUrlData)
                {
                    resource.Url = crawledResource.Uri?.OriginalUrl();
                }

                // Set "render-first only" properties (i.e. cannot get from uri)
                if (crawledPage.Images is { Count: > 0 } && crawledResource.ChromeRequestEntry.Type == PuppeteerSharp.ResourceType.Image)
                {
                    // Image details come from the page's image list, matched by exact ordinal
                    // comparison of Src with the resource URL; no match leaves Image null and
                    // skips the rest of this block.
                    resource.Image = crawledPage.Images?.FirstOrDefault(i => string.Equals(i.Src, crawledResource.Url, StringComparison.Ordinal));
                    if (resource.Image != null)
                    {
                        resource.IsHidden = resource.Image.IsHidden;
                        resource.ClientHeight = resource.Image.DisplayHeight;
                        resource.ClientWidth = resource.Image.DisplayWidth;
                        resource.NaturalHeight = resource.Image.NaturalHeight;
                        resource.NaturalWidth = resource.Image.NaturalWidth;

                        // Attribute sizes of -1 or less are not copied, leaving the resource's own
                        // values in place.
                        if (resource.Image.AttributeHeight > -1) { resource.AttributeHeight = resource.Image.AttributeHeight; }
                        if (resource.Image.AttributeWidth > -1) { resource.AttributeWidth = resource.Image.AttributeWidth; }

                        // Layout-image rule: attribute width below 2, display width below 2,
                        // natural height between 0 and 2 exclusive, or hidden turns the source
                        // into ScriptImage; a natural height of 0 alone does not. Otherwise alt
                        // text comes from the image when it has an alt attribute.
                        if (resource.AttributeWidth < 2 || resource.DisplayWidth < 2 || resource.NaturalHeight is > 0 and < 2 || resource.IsHidden == true)
                        {
                            // layout image
                            resource.Source = UriSource.ScriptImage;
                        }
                        else
                        {
                            if (resource.Image.HasAltAttribute && string.IsNullOrEmpty(resource.AltText))
                            {
                                resource.AltText = resource.Image.AltText;
                                resource.MissingAltText = resource.AltText.IsNullOrEmpty();
                            }
                        }
                    }
                }

                // Set "text source only" properties (i.e. cannot set from chrome screen shot)
                if (uri != null)
                {
                    if (resource.Image == null)
                    {
                        resource.InSource = true;

                        var source = uri.Source;
                        resource.Source = source;

                        switch (source)
                        {
                            case UriSource.ImageTag:
                            case UriSource.ImageSrcSet:
                            case UriSource.PictureSrcSet:
                            case UriSource.AMPImageTag:
                                if (string.IsNullOrEmpty(resource.AltText))
                                {
                                    resource.AltText = uri.Text;
                                    resource.MissingAltText = uri.Text.IsNullOrEmpty();
                                }

                                // Unlike the rendered-image rule above, any natural height below
                                // 2, including 0, counts as a layout image here.
                                if (resource.AttributeWidth < 2 || resource.DisplayWidth < 2 || resource.NaturalHeight < 2 || resource.IsHidden == true)
                                {
                                    resource.Source = UriSource.ScriptImage;
                                }

                                break;
                            default:
                                // For non-image sources an empty alt text is set to null in both
                                // fields, so only image sources carry alt-text values.
                                if (string.IsNullOrEmpty(resource.AltText))
                                {
                                    resource.AltText = null;
                                    resource.MissingAltText = null;
                                }
                                break;
                        }
                    }

                    // Each protocol-relative reference adds one to the page count.
                    if (uri.IsProtocolRelative)
                    {
                        resource.IsProtocolRelative = true;
                        urlResource.ProtocolRelativeResources++;
                    }
                }

                // If we matched a rendered resource, then copy some basic data.
                if (lookupTable.TryGetValue(uriHash, out var renderResource))
                {
                    // We can only detect a scaled image when it has been rendered by Chrome.
                    // Copy data that we know about from the rendered resource.
                    resource.Source = renderResource.Source;
                    // Rendered data overrides the source, content type and sizes set above; sizes
                    // and the encoding saving are stored through ToKilobytes, the saving computed
                    // with compressionOnly true.
                    resource.ContentType = renderResource.HttpWebResponse.ContentType;
                    resource.EncodingImageSaving = EstimateEncodingImageSaving(renderResource, _configuration.PerformanceInsightsEnabled, true).ToKilobytes();
                    resource.TotalBytes = renderResource.FileByteSize.ToKilobytes();
                    resource.EncodedBytes = renderResource.EncodedFileSize.ToKilobytes();

                    // RENDER_ONLY_AUDIT_DOCUMENTATION
                    if (_configuration.DoFrontEndAudit && _configuration.DoCodeCoverageAudit)
                    {
                        // Coverage figures default to 0 when the rendered resource has none.
                        resource.WastedBytes = Convert.ToDecimal(renderResource.WastedBytes ?? 0);
                        resource.WastedPercentage = Convert.ToDecimal(renderResource.WastedPercentage ?? 0);
                        resource.PassedFontDisplayUrls = renderResource.PassedFontDisplayUrls;
                        resource.FailedFontDisplayUrls = renderResource.FailedFontDisplayUrls;
                    }
                    // END_RENDER_ONLY_AUDIT_DOCUMENTATION

                    if (renderResource.Image != null)
                    {
                        resource.IsCss = renderResource.Image.IsCss;
                        resource.IsPicture = renderResource.Image.IsPicture;

                        // Scaled, off-screen and size details are copied only for non-CSS images
                        // whose content type is missing or contains image, or whose status is not
                        // OK, that also exceed the size threshold or failed, and that came from
                        // image tags, srcset, picture or AMP images.
                        var statusCodeOk = renderResource.HttpWebResponse.StatusCode.IsOk();

                        if (resource.IsCss == false)
                        {
                            // v14 Adds "IsHidden" detection to all images (besides SVGs - possibly excludes CSS backgrounds)
                            // v14 Also, "IsCss" is detected for all CSS backgrounds

                            if (!statusCodeOk || resource.ContentType.IsNullOrEmpty() || resource.ContentType!.IndexOf("image", StringComparison.Ordinal) > -1)
                            {
                                if (!statusCodeOk || resource.TotalBytes > largestImageDimensionWithinFoldLimitPixels)
                                {
                                    if (resource.Source
                                        is UriSource.ImageTag
                                        or UriSource.ImageSrcSet
                                        or UriSource.PictureSrcSet
                                        or UriSource.AMPImageTag)
                                    {
                                        resource.IsScaledImage = renderResource.Image.IsScaled();
                                        resource.IsOffScreen = renderResource.Image.OffScreen;
                                        resource.IsHidden = renderResource.Image.IsHidden;

                                        // Loading is copied only for lazy images, leaving it unset
                                        // for eager ones.
                                        if (renderResource.Image.IsLazy())
                                        {
                                            resource.Loading = renderResource.Image.Loading;
                                        }

                                        resource.ClientHeight = renderResource.Image.DisplayHeight;
                                        resource.ClientWidth = renderResource.Image.DisplayWidth;
                                        resource.NaturalHeight = renderResource.Image.NaturalHeight;
                                        resource.NaturalWidth = renderResource.Image.NaturalWidth;

                                        if (renderResource.Image.AttributeHeight > -1) { resource.AttributeHeight = renderResource.Image.AttributeHeight; }
                                        if (renderResource.Image.AttributeWidth > -1) { resource.AttributeWidth = renderResource.Image.AttributeWidth; }

                                        resource.TotalPixels = renderResource.Image.TotalPixels;
                                        resource.VisiblePixels = renderResource.Image.VisiblePixels;
                                        resource.WastedRatio = renderResource.Image.WastedRatio;
                                    }
                                }
                            }
                        }

                        // Alt text still empty after the earlier steps is taken from the rendered
                        // image.
                        if (string.IsNullOrEmpty(resource.AltText))
                        {
                            resource.AltText = renderResource.Image.AltText;
                            resource.MissingAltText = resource.AltText.IsNullOrEmpty();
                        }
                    }
                }

                // Fall back to Browser (discovered via rendering) rather than leaving the source null.
                var resolvedSource = resource.Source;
                resource.Source = resolvedSource ?? UriSource.Browser;

                urlResource.Resources.Add(resource);
            }
        }
        else if (crawledPage.ParsedUris?.ResourceUris != null)
        {
            foreach (var parsedUri in crawledPage.ParsedUris.ResourceUris)
            {
                if (parsedUri.DontCrawl) { continue; }

                var urlHash = parsedUri.UriHash;
                var exists = urlResource.Resources.Any(r => r.UrlHash == urlHash);
                if (exists) { continue; }

                if (!parsedUri.UriEntry.IsInternal && !parsedUri.UriEntry.IsSubdomain && !_configuration.DoFrontEndAudit && !_cdnHostDecisionMaker.IsCdn(parsedUri.Uri)) { continue; }

                var resource = new Resource
                {
                    UrlHash = urlHash,
                    ParentUrlHash = urlResource.UrlHash,
                    Source = parsedUri.Source,
                    IsInternal = parsedUri.UriEntry.IsInternal,
                    InSource = true
                };

                if (_configuration.CheckingUrlData)
                {
                    resource.Url = parsedUri.UriEntry.OriginalUrl;
                }

                // Image sources take the URI text as alt text; other sources get null in both alt
                // fields, as on the rendered path.
                if (parsedUri.Source is UriSource.ImageTag or UriSource.ImageSrcSet or UriSource.PictureSrcSet or UriSource.AMPImageTag)
                {
                    if (string.IsNullOrEmpty(resource.AltText))
                    {
                        resource.AltText = parsedUri.Text;
                        resource.MissingAltText = parsedUri.Text.IsNullOrEmpty();
                    }
                }
                else if (string.IsNullOrEmpty(resource.AltText))
                {
                    resource.AltText = null;
                    resource.MissingAltText = null;
                }

                if (parsedUri.IsProtocolRelative)
                {
                    resource.IsProtocolRelative = true;
                    urlResource.ProtocolRelativeResources++;
                }

                urlResource.Resources.Add(resource);
            }
        }

        // Only ever sets the flag here; a count carried in ProtocolRelativeResources from before
        // this call also triggers it.
        if (urlResource.ProtocolRelativeResources > 0)
        {
            urlResource.HasSecurityIssues = true;
        }
    }

    /// <summary>
    /// Stores the total axe violation count when results exist and maps per-violation properties
    /// only when there is at least one; without results the record is left unchanged.
    /// </summary>
    private void AnalyzeAccessibility(UrlResource urlResource, CrawledPage crawledPage)
    {
        if (crawledPage.AxeResults == null)
        {
            return;
        }

        urlResource.AccessibilityViolations = crawledPage.AxeResults?.TotalViolations ?? 0;

        if (crawledPage.AxeResults != null && urlResource.AccessibilityViolations > 0)
        {
            AxeResultsParser.SetUrlResourceViolationProperties(crawledPage.AxeResults.Value, urlResource, _logger, _repeatedEvents);
        }
    }

    /// <summary>
    /// Two exclusive modes. With performance insights, the Lighthouse-style audit runs and, for
    /// frontend-checked pages, vitals, metrics and the Lighthouse score are written. Otherwise
    /// PerformanceAudit runs and, for checked pages, vitals are copied and PerformanceScore comes
    /// from the Core Web Vitals score for the mobile or desktop setting.
    /// </summary>
    internal static void AuditPerformance(IWebsiteAuditorConfiguration configuration, CrawledPage crawledPage, UrlResource urlResource, MinifyEstimates? minifyEstimates = null)
    {
        if (configuration.PerformanceInsightsEnabled)
        {
            new LighthouseAudit(configuration, minifyEstimates).Check(crawledPage, urlResource);

            if (crawledPage.FrontedChecked)
            {
                CopyWebVitals(crawledPage, urlResource);
                LighthouseMetrics.Write(crawledPage, urlResource);
                LighthouseScore.Apply(crawledPage, urlResource, configuration.IsMobile);
            }

            return;
        }

        new PerformanceAudit(configuration).Check(crawledPage, urlResource);

        if (!crawledPage.FrontedChecked)
        {
            return;
        }

        CopyWebVitals(crawledPage, urlResource);
        // The scorer receives the record after CopyWebVitals has written the vitals onto it.
        urlResource.PerformanceScore = new CoreWebVitalsScore().Score(urlResource, configuration.IsMobile);
    }

    /// <summary>
    /// Timings are rounded to whole units and layout shift to three decimals, halves away from
    /// zero: an LCP of 1234.5 becomes 1235 and a shift of 0.1236 becomes 0.124.
    /// </summary>
    private static void CopyWebVitals(CrawledPage crawledPage, UrlResource urlResource)
    {
        urlResource.LargestContentfulPaint = Math.Round(crawledPage.LargestContentfulPaint, 0, MidpointRounding.AwayFromZero);
        urlResource.CumulativeLayoutShift = Math.Round(crawledPage.CumulativeLayoutShift, 3, MidpointRounding.AwayFromZero);
        urlResource.TimeToInteractive = Math.Round(crawledPage.TimeToInteractive, 0, MidpointRounding.AwayFromZero);
        urlResource.FirstContentfulPaint = Math.Round(crawledPage.FirstContentfulPaint, 0, MidpointRounding.AwayFromZero);
        urlResource.TotalBlockingTime = Math.Round(crawledPage.TotalBlockingTime, 0, MidpointRounding.AwayFromZero);
    }

    /// <inheritdoc cref="IsImageCompressed(CrawledPage,bool)"/>
    internal static void CheckImageCompression(CrawledPage crawledPage, UrlResource urlResource, bool lighthouse13Audit)
    {
        // The saving is estimated only if none is stored yet (0); the record gets it in kilobytes
        // only above 4000 bytes. The non-Lighthouse estimate already drops savings under 4096
        // bytes, so any it stores passes; a Lighthouse-style saving of 3000 bytes stays on the
        // page but not on the record.
        if (crawledPage.EncodingImageSaving == 0)
        {
            IsImageCompressed(crawledPage, lighthouse13Audit);
        }

        if (crawledPage.EncodingImageSaving > 4000)
        {
            urlResource.CompressedFileSizeSaving = crawledPage.EncodingImageSaving.ToKilobytes();
        }
    }

    /// <inheritdoc cref="IsImageCompressed(CrawledPage,bool)"/>
    internal static void IsImageCompressed(CrawledPage crawledPage) => IsImageCompressed(crawledPage, lighthouse13Audit: false);

    /// <summary>
    /// Determines can this image optimized by encoding
    /// </summary>
    internal static void IsImageCompressed(CrawledPage crawledPage, bool lighthouse13Audit)
    {
        // Only a positive saving is written back, so a zero result leaves the page's stored value
        // as it was.
        var savingsBytes = EstimateEncodingImageSaving(crawledPage, lighthouse13Audit, false);

        if (savingsBytes > 0)
        {
            crawledPage.EncodingImageSaving = savingsBytes;
        }
    }

    internal static long EstimateEncodingImageSaving(CrawledPage crawledPageResource, bool lighthouse13Audit, bool compressionOnly)
    {
        var image = crawledPageResource.Image;
        var imageBytes = ImageFileBytes(crawledPageResource, lighthouse13Audit);
        // No image metadata or no byte count means no saving.
        if (image == null || imageBytes <= 0) return 0;

        if (lighthouse13Audit)
        {
            // Lighthouse-style path: content type, image data and byte count go to the
            // bytes-per-pixel estimate, and a null answer becomes 0; no minimum applies here.
            return ImageDeliveryInsight.BytesPerPixelSavingBytes(
                    crawledPageResource.HttpWebResponse?.ContentType,
                    image,
                    imageBytes,
                    compressionOnly)
                ?? 0;
        }

        // Otherwise the estimate uses the natural dimensions and is kept only at 4096 bytes or
        // more: 3000 gives 0, 5000 gives 5000, and a null estimate gives 0.
        var savingsBytes = ImageByteEfficiency.EstimateSavingsBytes(
                crawledPageResource.HttpWebResponse?.ContentType,
                imageBytes,
                image.NaturalWidth,
                image.NaturalHeight);

        const long threshold = 4096; // 4KB
        return savingsBytes >= threshold ? savingsBytes.Value : 0;
    }

    /// <summary>
    /// Picks the byte count for an image. The body length is preferred, then Chrome's decoded body
    /// size; the Lighthouse-style path lets ImageDeliveryInsight choose between that and
    /// Content-Length. Otherwise the first positive of the two wins, and failing both, a 304
    /// response counts as 0 and anything else uses FileByteSize. For example, no body, no decoded
    /// size and Content-Length 20000 give 20000.
    /// </summary>
    internal static long ImageFileBytes(CrawledPage crawledPage, bool lighthouse13Audit)
    {
        var chromeDecodedBytes = crawledPage.ChromeRequestEntry?.TimingDecodedBodySize is > 0
            ? crawledPage.ChromeRequestEntry.TimingDecodedBodySize.Value
            : 0L;
        var chromeBytes = crawledPage.Data?.Bytes is { Length: > 0 } ? crawledPage.Data.Bytes.Length : chromeDecodedBytes;

        var contentLength = ImageDeliveryInsight.ContentLength(crawledPage.HttpWebResponse?.Headers?["Content-Length"]);

        if (lighthouse13Audit)
        {
            return ImageDeliveryInsight.ImageBytes(chromeBytes, contentLength);
        }

        if (chromeBytes > 0) { return chromeBytes; }

        if (contentLength > 0) { return contentLength; }

        return crawledPage.ChromeRequestEntry?.StatusCode == HttpStatusCode.NotModified ? 0 : (long)crawledPage.FileByteSize;
    }


    /// <summary>
    /// Runs only with performance insights; the value GetOrEstimate returns is not used here, and
    /// failures are logged through the repeated-event filter.
    /// </summary>
    private void EstimateMinify(CrawledPage crawledPage)
    {
        if (!_configuration.PerformanceInsightsEnabled)
        {
            return;
        }

        try
        {
            _minifyEstimates.GetOrEstimate(crawledPage.UriHash, crawledPage.ChromeRequestEntry);
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, EstimateMinifyFailedTemplate, ex))
            {
                _logger.Warning(ex, EstimateMinifyFailedTemplate, crawledPage.Url);
            }
        }
    }

    /// <summary>
    /// Sets IsMinified for a CSS response, reusing the cached verdict for its URL hash. A path or
    /// query containing .min.css anywhere, ignoring case, counts as minified without scanning, so
    /// both /site.MIN.css and /site.min.css.map qualify; otherwise the body bytes are checked. With
    /// no body the record is left unchanged and nothing is cached.
    /// </summary>
    private void IsCssMinified(UrlResource urlResource, CrawledPage crawledPage)
    {
        if (crawledPage.Data?.Bytes == null || crawledPage.Data.Bytes.Length == 0)
        {
            return;
        }

        if (_minifiedCss.TryGetValue(urlResource.UrlHash, out var minified))
        {
            urlResource.IsMinified = minified;
            return;
        }

        try
        {
            var hasDotMinifiedExtension = crawledPage.Uri.PathAndQuery.IndexOf(".min.css", StringComparison.OrdinalIgnoreCase) > -1;

            if (hasDotMinifiedExtension)
            {
                urlResource.IsMinified = true;
                _minifiedCss.TryAdd(urlResource.UrlHash, true);
                return;
            }

            urlResource.IsMinified = MinifiedChecker.IsMinified(crawledPage.Data.Bytes);

            _minifiedCss.TryAdd(urlResource.UrlHash, urlResource.IsMinified.Value);
            return;
        }
        catch(Exception ex) {
            if (_repeatedEvents.ShouldLog(_logger, CssMinifiedFailedTemplate, ex))
            {
                _logger.Warning(ex, CssMinifiedFailedTemplate, crawledPage.Url);
            }
        }
    }

    /// <summary>
    /// Only with performance insights; nothing is written to the record here, and a failure is
    /// logged rather than thrown.
    /// </summary>
    private void DetectLegacyJavaScript(CrawledPage crawledPage)
    {
        if (!_configuration.PerformanceInsightsEnabled)
        {
            return;
        }

        try
        {
            LegacyJavaScriptInsight.DetectResource(_configuration, crawledPage);
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, LegacyJavaScriptFailedTemplate, ex))
            {
                _logger.Warning(ex, LegacyJavaScriptFailedTemplate, crawledPage.Url);
            }
        }
    }

    /// <summary>
    /// Same logic as IsCssMinified with the .min.js marker and a separate cache, so a CSS and a
    /// JavaScript verdict for one hash never collide.
    /// </summary>
    private void IsJsMinified(UrlResource urlResource, CrawledPage crawledPage)
    {
        if (crawledPage.Data?.Bytes == null || crawledPage.Data.Bytes.Length == 0)
        {
            return;
        }

        if (_minifiedJs.TryGetValue(urlResource.UrlHash, out var minified))
        {
            urlResource.IsMinified = minified;
            return;
        }

        try
        {
            var hasDotMinifiedExtension = crawledPage.Uri.PathAndQuery.IndexOf(".min.js", StringComparison.OrdinalIgnoreCase) > -1;

            if (hasDotMinifiedExtension)
            {
                urlResource.IsMinified = true;
                _minifiedJs.TryAdd(urlResource.UrlHash, true);
                return;
            }

            urlResource.IsMinified = MinifiedChecker.IsMinified(crawledPage.Data.Bytes);

            _minifiedJs.TryAdd(urlResource.UrlHash, urlResource.IsMinified.Value);
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, JsMinifiedFailedTemplate, ex))
            {
                _logger.Warning(ex, JsMinifiedFailedTemplate, crawledPage.Url);
            }
        }
    }

    /// <summary>
    /// Invoked after every record is added to the insert bag; a subscriber exception is logged and
    /// swallowed so it cannot stop queueing.
    /// </summary>
    public Action? ResultQueuedForInsert { get; set; }

    /// <summary>Invoked once per batch insert with the url hashes the batch carried and whether the batch's
    /// database write succeeded. When null, batches are inserted without a receipt.</summary>
    public Action<UrlResourceBatchReceipt>? BatchCommitted { get; set; }

    private void NotifyResultQueued()
    {
        try
        {
            ResultQueuedForInsert?.Invoke();
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, ResultQueuedSubscriberFailedTemplate, ex))
            {
                _logger.Warning(ex, ResultQueuedSubscriberFailedTemplate);
            }
        }
    }

    /// <summary>
    /// Check-and-set under _sync so that at most one caller drains and inserts a batch at a time;
    /// the winner clears _saving when its insert ends.
    /// </summary>
    private bool TryBeginSaving()
    {
        using (_sync.EnterScope())
        {
            if (_saving) return false;
            _saving = true;
            return true;
        }
    }

    /// <summary>
    /// Adds a record to the insert bag and, once the bag grows past savePoint, lets one caller
    /// drain and insert a batch while other callers keep going. Callers wait while a drain is
    /// taking items; if the crawl is cancelled during that wait, the wait throws and the record is
    /// not added.
    /// </summary>
    private void QueueForInsert(UrlResource urlResource, int savePoint = 100)
    {
        if (_projectDatabaseSession is null)
        {
            //dont insert to db - tests
            return;
        }

        while (_dequeuing)
        {
            Task.Delay(10, _cancellationToken).Wait(_cancellationToken);
        }

        _urlResourceToSaveQueue.Add(urlResource);
        NotifyResultQueued();

        // Callers that find _saving set just return after adding, leaving their records for the
        // next batch or for Finished.
        if (_urlResourceToSaveQueue.Count > savePoint && TryBeginSaving())
        {
            _dequeuing = true;

            using var semaphore = new SemaphoreSlim(1); //Try to eliminate Write I/O errors.
            semaphore.Wait(_cancellationToken);
            var queuedItems = new List<UrlResource>();

            try
            {
                // The loop runs as many times as the bag held items when it started; a failed
                // TryTake just skips that turn.
                for (int i = _urlResourceToSaveQueue.Count, j = 0; j < i; j++)
                {
                    if (_urlResourceToSaveQueue.TryTake(out var item))
                    {
                        queuedItems.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                if (_repeatedEvents.ShouldLog(_logger, TakeForInsertFailedTemplate, ex))
                {
                    _logger.Error(ex, TakeForInsertFailedTemplate, _urlResourceToSaveQueue.Count);
                }
            }
            finally
            {
                // Dropped before the insert, so other callers can add records while the batch is
                // written.
                _dequeuing = false;
            }

            try
            {
                // Code-coverage rows are written after each batch, under their own lock.
                InsertUrlResourceData(queuedItems);
                UpdateParsedScriptsAndStyleSheets();
            }
            catch (Exception ex)
            {
                if (_repeatedEvents.ShouldLog(_logger, InsertFailedTemplate, ex))
                {
                    _logger.Error(ex, InsertFailedTemplate, queuedItems.Count);
                }
            }
            finally
            {
                semaphore.Release(1);
                // Reset even when the insert failed, so the next caller past savePoint can start a
                // new batch.
                _saving = false;
            }
        }
    }

    /// <summary>
    /// Final flush, to be called after the last page: reports suppressed log counts, then drains
    /// the whole bag and inserts it as one batch followed by a code-coverage write. Draining stops
    /// at an empty bag or a null take.
    /// </summary>
    public void Finished()
    {
        // Report the counts of repeated events that were suppressed from the log.
        _repeatedEvents.LogSuppressedCounts();

        if (_projectDatabaseSession is null)
        {
            //dont insert to db - tests
            return;
        }

        var queuedItems = new List<UrlResource>();

        while (!_urlResourceToSaveQueue.IsEmpty)
        {
            _urlResourceToSaveQueue.TryTake(out var item);
            if (item is null) { break; }
            queuedItems.Add(item);
        }

        try
        {
            InsertUrlResourceData(queuedItems);
            UpdateParsedScriptsAndStyleSheets();
        }
        catch (Exception ex)
        {
            // Unlike the batch path, this error is logged without the repeated-event filter.
            _logger.Error(ex, InsertFailedTemplate, queuedItems.Count);
        }
    }

    /// <summary>
    /// Writes one batch. Without a BatchCommitted subscriber the insert runs and the records are
    /// cleared. With one, the insert is set to throw on failure and run through TryExecuteCommand,
    /// the records are cleared whether or not it committed, and the subscriber gets the hashes, the
    /// commit flag and any error. An empty batch does nothing and sends no receipt.
    /// </summary>
    private void InsertUrlResourceData(List<UrlResource> urlsResources)
    {
        if (urlsResources.Count == 0)
        {
            return;
        }

        if (BatchCommitted is null)
        {
            _projectDatabaseSession?.ExecuteCommand(new InsertUrlResourcesCommand(_websiteAuditCrawl, urlsResources, _linkScheduler, _logger, _repeatedEvents));
            ClearUrlResources(urlsResources);
            return;
        }

        // Hashes are copied before ClearUrlResources runs, so the receipt does not depend on the
        // cleared records.
        var urlHashes = new long[urlsResources.Count];
        for (var i = 0; i < urlsResources.Count; i++)
        {
            urlHashes[i] = urlsResources[i].UrlHash;
        }

        // Starts as a failed receipt, which is what the subscriber receives when there is no
        // database session.
        var receipt = DatabaseCommandReceipt.Failed(new InvalidOperationException("UrlResource batch was not executed: no audit database session."));
        if (_projectDatabaseSession is not null)
        {
            var insertCommand = new InsertUrlResourcesCommand(_websiteAuditCrawl, urlsResources, _linkScheduler, _logger, _repeatedEvents)
            {
                ThrowOnUrlResourceInsertFailure = true
            };
            receipt = _projectDatabaseSession.TryExecuteCommand(insertCommand);
        }

        // A failed batch is not restored.
        ClearUrlResources(urlsResources);

        try
        {
            BatchCommitted(new UrlResourceBatchReceipt(urlHashes, receipt.Committed, receipt.Error));
        }
        catch (Exception ex)
        {
            if (_repeatedEvents.ShouldLog(_logger, BatchCommittedSubscriberFailedTemplate, ex))
            {
                _logger.Error(ex, BatchCommittedSubscriberFailedTemplate, urlHashes.Length, receipt.Committed);
            }
        }
    }

    /// <summary>
    /// Clears each record, then the list; null entries are skipped.
    /// </summary>
    private static void ClearUrlResources(List<UrlResource> urlsResources)
    {
        foreach (var urlResource in urlsResources)
        {
            urlResource?.Clear();
        }

        urlsResources.Clear();
    }

    /// <summary>
    /// Writes the crawl's parsed scripts and style sheets only for browser crawls with frontend and
    /// code-coverage audits. For each kind, serialised rows go first, then the members; the lock
    /// keeps concurrent batch and final flushes from interleaving.
    /// </summary>
    private void UpdateParsedScriptsAndStyleSheets()
    {
        if (_projectDatabaseSession is null)
        {
            return;
        }

        if (_configuration.CrawlerType == CrawlerType.Browser)
        {
            if (_configuration.DoFrontEndAudit && _configuration.DoCodeCoverageAudit)
            {
                using (_codeCoverageFlushLock.EnterScope())
                {
                    WriteCodeCoverageRows(
                        _projectDatabaseSession,
                        _parsedScriptSerializer.Serialize(_websiteAuditCrawl?.ParsedScripts?.Values),
                        rows => new InsertOrUpdateParsedScriptsCommand(rows));
                    WriteCodeCoverageMembers(_projectDatabaseSession, _websiteAuditCrawl?.ParsedScripts?.Values);

                    WriteCodeCoverageRows(
                        _projectDatabaseSession,
                        _parsedSheetSheetSerializer.Serialize(_websiteAuditCrawl?.ParsedStyleSheets?.Values),
                        rows => new InsertOrUpdateParsedStyleSheetsCommand(rows));
                    WriteCodeCoverageMembers(_projectDatabaseSession, _websiteAuditCrawl?.ParsedStyleSheets?.Values);
                }
            }
        }
    }

    // A failed batch returns its rows to the unwritten state so that a later batch can write them again.
    internal static void WriteCodeCoverageRows<T>(IDatabaseSession databaseSession, List<T> rows, Func<List<T>, InsertOrUpdateCodeCoverageRowsCommand<T>> createCommand)
        where T : BaseCodeCoverageEntity
    {
        // Nothing is written for an empty row list or a null session. A committed batch drops each
        // row's UsedRuns and releases its original text.
        if (rows.Count == 0 || databaseSession is null)
        {
            return;
        }

        var command = createCommand(rows);
        var receipt = databaseSession.TryExecuteCommand(command);
        if (receipt.Committed)
        {
            foreach (var row in rows)
            {
                row.UsedRuns = null;
                row.ReleaseOriginalText();
            }
        }
        else
        {
            // Forget the inserted ids so these rows can be inserted again by a later batch.
            command.ForgetInsertedIds();
            foreach (var row in rows)
            {
                // Every row of the failed batch is returned to the unwritten state.
                row.ReturnUnwritten();
            }
        }
    }

    /// <summary>
    /// Members are written through the command's static Write method, with the collection passed
    /// through as given, null included.
    /// </summary>
    internal static void WriteCodeCoverageMembers<T>(IDatabaseSession databaseSession, ICollection<T>? rows)
        where T : BaseCodeCoverageEntity
    {
        InsertCodeCoverageMembersCommand<T>.Write(databaseSession, rows);
    }
}
