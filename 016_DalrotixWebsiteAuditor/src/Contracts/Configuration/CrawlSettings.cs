/*
 * Holds crawl and audit options as an abstract class of settable properties, alongside a separate
 * settings class for sitemap generation. Property initializers run first, then the base
 * constructor fills the nested settings objects, most lists and many defaults, and a derived
 * constructor body runs after both and can override any of them. Derived classes supply Init(url)
 * and SetBlockedUrlPatterns, and nothing in this class calls either one. Properties that nothing
 * assigns keep their language defaults: null for strings, objects and some lists, and 0 or false
 * for the rest.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    public abstract class WebsiteAuditorConfigurationBase : IWebsiteAuditorConfiguration
    {
        #region IHyperLinkParserConfiguration Properties

        /// <summary>
        /// Neither this nor the URL properties below get a value here, so they stay 0 or null until
        /// something sets them; Init receives a URL string, but what it does with it is up to the
        /// derived class.
        /// </summary>
        public long WebsiteAuditLogId { get; set; }
        public string Url { get; set; }
        public Uri Uri { get; set; }
        public string RootDomainUrl { get; set; }
        public string DomainUrl { get; set; }
        public bool FirstInFirstOut { get; set; }
        public string Tld { get; set; }
        /// <summary>
        /// The constructor sets Bot; AuditType gets no assignment, so it holds its enum's zero
        /// value.
        /// </summary>
        public CrawlerType CrawlerType { get; set; }
        public WebsiteAuditType AuditType { get; set; }
        public string VirtualRobotsTxt { get; set; }
        public bool TryFixingHtml { get; set; }
        public bool IsStagingSite { get; set; }
        public bool DoSampleCrawl { get; set; }
        public bool JavaScriptRendering { get; set; }
        public bool PerformanceAnalysis { get; set; }
        /// <summary>
        /// The constructor sets defaults of 5 for depth and 50 for pages per depth, while
        /// DoSampleCrawl itself starts false.
        /// </summary>
        public int SampleCrawlMaximumCrawlDepth { get; set; }
        public int SampleCrawlMaximumPagesPerDepth { get; set; }
        #endregion

        #region IWebsiteCrawlerConfiguration Properties

        public bool CollectHttpResponseDataWhenExceptionThrown { get; set; }
        public bool LimitUrlsPerSecond { get; set; }
        /// <summary>
        /// Nothing here assigns this, so it is 0 until set, as are MaxUrlsPerSecondCount,
        /// MaxPagesToCrawlPerDomain and CrawlTimeoutSeconds; LimitUrlsPerSecond starts false.
        /// </summary>
        public int MaxConcurrentThreadCount { get; set; }
        public int MaxUrlsPerSecondCount { get; set; }
        public int MaxPagesToCrawl { get; set; }
        public int MaxPagesToCrawlPerDomain { get; set; }
        /// <summary>
        /// A byte cap whose constructor default works out to about 11.7 MiB.
        /// </summary>
        public int MaxPageSizeInBytes { get; set; }
        public int MaxRobotsDotTextCrawlDelayInSeconds { get; set; }
        public string UserAgentString { get; set; }
        public int CrawlTimeoutSeconds { get; set; }
        public bool InternationalAnalysis { get; set; }
        public bool DontCrawlCanonicalUrls { get; set; }
        public bool DontCrawlPaginationUrls { get;  set; }
        public bool IgnoreNoindex { get;  set; }
        /// <summary>
        /// Are we rewriting the canonical URLs for staging sites to be the live site, if present
        /// </summary>
        public bool RewriteStagingCanonicalUrls { get; set; }
        /// <summary>
        /// Starts as an empty dictionary with the default ordinal, case-sensitive comparer, so keys
        /// that differ only in case are separate entries; the setter can replace it, even with
        /// null.
        /// </summary>
        public Dictionary<string, string> HttpHeaders { get; set; } = new Dictionary<string, string>();

        #endregion
        #region IWebRequesterConfig Properties

        public bool DontCrawlAlternateUrls { get; set; }
        public string DownloadableContentTypes { get; set; }
        /// <summary>
        /// Constructor defaults are 200 connections, a 20-second timeout and at most 10 redirects;
        /// automatic redirects start disabled, while automatic decompression starts enabled.
        /// </summary>
        public int HttpServicePointConnectionLimit { get; set; }
        public int HttpRequestTimeoutInSeconds { get; set; }
        public int HttpRequestMaxAutoRedirects { get; set; }
        public bool FollowAllHttpRequestRedirects { get; set; }
        public bool IsHttpRequestAutoRedirectsEnabled { get; set; }
        public bool IsHttpRequestAutomaticDecompressionEnabled { get; set; }
        /// <summary>
        /// No proxy values are set here: the host, username and password stay null, and ProxyPort
        /// and LocalProxyPort stay 0.
        /// </summary>
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
        public int LocalProxyPort { get; set; }
        public bool EnableCookies { get; set; }
        /// <summary>
        /// The maximum number of links a url can have for a url to be processed
        /// </summary>
        public int MaxLinksToProcess { get; set; }

        /// <summary>
        /// The maximum directory depth to crawl
        /// </summary>
        public int MaxCrawlDepth { get; set; }
        /// <summary>
        /// MaxRetryCount defaults to 0, and MinRetryDelayInMilliseconds defaults to 10000, which is
        /// 10 seconds.
        /// </summary>
        public int MaxRetryCount { get; set; }
        public int MinRetryDelayInMilliseconds { get; set; }
        public string HttpUsername { get; set; }
        public string HttpPassword { get; set; }
        /// <summary>
        /// HttpAuthType gets no assignment, so it holds its zero enum value; both authentication
        /// switches start false.
        /// </summary>
        public HttpAuthType HttpAuthType { get; set; }
        public bool IsHttpAuthenticationEnabled { get; set; }
        public bool IsFormsAuthenticationEnabled { get; set; }
        public bool ShouldCrawlPagesOutsideOfDirectory { get; set; }
        public bool ResourceAnalysis { get; set; }

        #endregion

        #region IWebsiteAuditorConfiguration Properties

        // Url gathering rules
        public bool CheckingUrlData { get; set; }
        /// <summary>
        /// ExcludedResourceHosts, ExcludedHtmlHosts, IncludedParameters, SeedUrls and XmlSitemaps
        /// are never initialized and start null, whereas IncludeUrls, SecondaryIncludeUrls,
        /// ExcludedUrls and ExcludedExternalUrlList start empty, so code that splits these lists
        /// must allow for null.
        /// </summary>
        public string ExcludedResourceHosts { get; set; }
        public string ExcludedUrls { get; set; } //semi colon seperated input
        public string ExcludedExternalUrlList { get; set; }
        public string IncludeUrls { get; set; } //semi colon seperated input
        public string SecondaryIncludeUrls { get; set; } //semi colon seperated input
        public string SeedUrls { get; set; } //semi colon seperated input
        public string ExcludedHtmlHosts { get; set; }
        /// <summary>
        /// Starts true, while ShouldCrawlXmlSitemaps and CrawlAmpUrls start false.
        /// </summary>
        public bool ShouldCrawlParameters { get; set; }
        public string IncludedParameters { get; set; }
        public bool AcceptsHeadRequests { get; set; }
        public bool CrawlAmpUrls { get; set; }
        public bool ShouldCrawlXmlSitemaps { get; set; }
        public string XmlSitemaps { get; set; } //semi colon seperated input

        //robots.txt
        public bool RespectRobotsDirectives { get; set; }
        /// <summary>
        /// This and RespectRobotsDirectives both start true; RobotsTxtRule keeps its zero enum
        /// value, and MinCrawlDelayPerDomainMilliSeconds stays 0.
        /// </summary>
        public bool IgnoreRobotsDotTextIfRootDisallowed { get; set; }
        public RobotsTxtRule RobotsTxtRule { get; set; }
        public string RobotsDotTextUserAgentString { get; set; }
        public int MinCrawlDelayPerDomainMilliSeconds { get; set; }
        //page capabilities
        public bool InfiniteScroll { get; set; }
        /// <summary>
        /// SaveDisallowedUrls, LinkAnalysis and ExternalUrls all start true from the constructor.
        /// </summary>
        public bool SaveDisallowedUrls { get; set; }
        public bool LinkAnalysis { get; set; }
        //external urls
        public bool ExternalUrls { get; set; }
        /// <summary>
        /// Marked obsolete, yet the constructor still sets it true, so code that reads it sees true
        /// unless something changes it.
        /// </summary>
        [Obsolete]
        public bool SubDomainUrls { get; set; }
        //content extraction
        public ContentExtractionOption ContentExtractionOption { get; set; }
        public string MajesticAccessToken { get; set; }
        public bool SaveHtml { get; set; }
        /// <summary>
        /// The constructor starts CrawlDisallowedUrls false and CrawlNoindexedUrls true, and both
        /// nofollow-following flags start false.
        /// </summary>
        public bool CrawlDisallowedUrls { get; set; }
        public bool CrawlNoindexedUrls { get; set; }
        public bool FollowInternalNofollowLinks { get; set; }
        public bool FollowExternalNofollowLinks { get; set; }
        public bool ShouldCrawlLazyLoadImages { get; set; }
        //http settings
        /// <summary>
        /// An Abstraction for either Request.Accept or Request.AcceptLanguage
        /// </summary>
        public string AcceptLanguage { get; set; }

        /// <summary>
        /// Nothing here sets this, so it is 0 days until assigned.
        /// </summary>
        public int GoogleDays { get; set; }

        /// <summary>
        /// The constructor creates both Google settings objects, so they are non-null after
        /// construction unless replaced.
        /// </summary>
        public GoogleAnalyticsSettings GoogleAnalyticsSettings { get; set; }
        public GoogleSearchConsoleSettings GoogleSearchConsoleSettings { get; set; }
        /// <summary>
        /// Both lists are created empty; the 5 passed for CustomHeaders is a capacity, not a count,
        /// so the list holds no headers.
        /// </summary>
        public List<AcceptLanguage> AcceptLanguages { get; set; }
        public List<CustomHeader> CustomHeaders { get; set; }
        public bool BlockThirdPartyTrackingScripts { get; set; }
        /// <summary>
        /// Unlike ChromeSettings and PerformanceBudget, this gets no instance and starts null.
        /// </summary>
        public ResourceBlockingSettings ResourceBlocking { get; set; }
        public bool RemoveAllParameters { get; set; }
        public bool LowerCaseUris { get; set; }
        public string ParametersToRemove { get; set; }
        public List<ContentExtractionItem> ContentExtractionItems { get; set; }
        public List<ContentSearchItem> ContentSearchItems { get; set; }
        public bool DoContentExtraction { get; set; }
        public bool DoContentSearch { get; set; }
        public bool DoJavaScriptSnippets { get; set; }
        public List<JavaScriptSnippetItem> JavaScriptSnippetItems { get; set; }
        public ChromeSettings ChromeSettings { get; set; }
        public PerformanceBudget PerformanceBudget { get; set; }
        public string BrandKeywords { get; set; }
        public bool DoKeywords { get; set; }
        /// <summary>
        /// Starts true from its initializer; together with DoDuplicateContent, which the
        /// constructor sets true, these are the only Do-prefixed flags that start true.
        /// </summary>
        public bool DoSeoAudit { get; set; } = true;
        public bool DoChromeUxReport { get; set; }
        public bool DoFrontEndAudit { get; set; }
        public bool DoMobileAudit { get; set; }
        public bool DoTechnologiesAudit { get; set; }
        public bool DoCodeCoverageAudit { get; set; }
        public bool PerformanceInsightsEnabled { get; set; }
        public bool DoCssCoverageAudit { get;  set; }
        public bool DoJavaScriptCoverageAudit { get;  set; }
        public bool DoGoogleAnalyticsAudit { get;  set; }
        public bool DoGoogleSearchConsoleAudit { get;  set; }
        public bool DoUrlInspection { get;  set; }
        public bool DoImageAnalysis { get;  set; }
        public bool DoCssAnalysis { get;  set; }
        public bool DoJavaScriptAnalysis { get;  set; }
        public bool DoPluginsAnalysis { get;  set; }
        public bool DoVideoAnalysis { get;  set; }
        public bool DoAudioAnalysis { get;  set; }
        public bool DoIframeAnalysis { get;  set; }
        public bool DoFontAnalysis { get;  set; }
        /// <summary>
        /// Both limits start at 0 because nothing here assigns them.
        /// </summary>
        public int GoogleAnalyticsUrlLimit { get;  set; }
        public int GoogleSearchConsoleUrlLimit { get;  set; }
        public bool DoDuplicateContent { get;  set; }
        public bool DoSimilarContent { get;  set; }
        public bool DoReadability { get;  set; }
        public bool DoSecurityAudit { get;  set; }
        public bool DoAccessibilityAudit { get;  set; }
        /// <summary>
        /// Nothing here assigns these six crawl-source flags, so all of them start false,
        /// CrawlWebsite included.
        /// </summary>
        public bool CrawlWebsite { get;  set; }
        public bool CrawlSitemaps { get;  set; }
        public bool CrawlUrlList { get;  set; }
        public bool CrawlPastedUrls { get;  set; }
        public bool CrawlGoogleSearchConsole { get;  set; }
        public bool CrawlGoogleAnalytics { get;  set; }
        /// <summary>
        /// Unlike the lists the constructor creates, both file lists start null.
        /// </summary>
        public List<UrlSourceFile> XmlSitemapFiles { get;  set; }
        public List<UrlSourceFile> UrlListFiles { get;  set; }

        /// <summary>
        /// Marked obsolete, with its replacement named in the message; nothing here assigns it.
        /// </summary>
        [Obsolete("Use ResourceBlockingSettings.CustomAllowedDomains instead")]
        public string CdnHosts { get; set; }

        public bool DoParseTables { get; set; }
        public bool EntireSiteIsAmp { get; set; }
        public bool KeepJavaScriptQueryStringParams { get; set; }
        public bool KeepStyleSheetQueryStringParams { get; set; }
        public bool DoStructuredData { get; set; }

        /// <summary>
        /// These hint strings, SubdomainConfiguration and the internal-subdomain strings all start
        /// null.
        /// </summary>
        public string IgnoredHints { get; set; }
        public string UnIgnoredHints { get; set; }

        public SubdomainConfiguration SubdomainConfiguration { get; set; }
        public string InternalSubdomains { get; set; }
        public string InternalSubdomainInclusions { get; set; }
        public string InternalSubdomainExclusions { get; set; }
        public bool DoResponseVsRender { get; set; }
        public bool IsMobile { get; set; }
        /// <summary>
        /// Both spelling flags start false, and the language code starts null.
        /// </summary>
        public bool CheckSpellings { get; set; }
        public bool CheckSpellingsAuto { get; set; }
        public string CheckSpellingsLanguageCode { get; set; }

        public bool EnableLinkCssSelectors { get; set; }
        /// <summary>
        /// An int-keyed map of selectors that starts null, while EnableLinkCssSelectors starts
        /// false.
        /// </summary>
        public Dictionary<int, string> LinkCssSelectors { get; set; }

        /// <summary>
        /// Starts null; AxeBuilderSettings is a separate string that also starts null.
        /// </summary>
        public AxeSettings AxeSettings { get; set; }
        public bool SaveContent { get; set; }
        /// <summary>
        /// All DOM selector strings in this group start null.
        /// </summary>
        public string ContentAreaDomCssSelector { get; set; }
        public string ContentAreaDomNotCssSelector { get; set; }
        public string HeaderDomCssSelector { get; set; }
        public string NavigationDomCssSelector { get; set; }
        public string FooterDomCssSelector { get; set; }
        public string AsideDomCssSelector { get; set; }
        public string BreadcrumbsDomCssSelector { get; set; }
        public string ExcludedLinkDomCssSelectors { get; set; }

        public string AxeBuilderSettings { get; set; }

        /// <summary>
        /// The three timeouts start at 0 because nothing here assigns them, and EnableStealthMode
        /// starts false.
        /// </summary>
        public int CrawlerTaskTimeout { get; set; }
        public int ChromeTaskTokenTimeout { get; set; }
        public int ChromeConsideredLoadedTimeout { get; set; }
        public bool EnableStealthMode { get; set; }

        /// <summary>
        /// These three Enable flags start false, while WebVitalsSample is initialized to 10.
        /// </summary>
        public bool EnableJavaScriptErrors { get; set; }
        public bool EnableConsoleMessages { get; set; }
        public bool EnableAccessibilityHeapSampling { get; set; }
        public int WebVitalsSample { get; set; } = 10;

        /// <summary>
        /// Both start as ReadOnlyCollection&lt;string&gt;.Empty, a shared read-only instance, so
        /// patterns can only change by assigning a new collection through the setter.
        /// </summary>
        public ReadOnlyCollection<string> BlockedUrlPatterns { get; set; } = ReadOnlyCollection<string>.Empty;
        public ReadOnlyCollection<string> BlockedUrlPatternsForWebVitals { get; set; } = ReadOnlyCollection<string>.Empty;

        /// <summary>
        /// Created by its initializer, before the constructor body runs.
        /// </summary>
        public HtmlSaveConfiguration HtmlSaveConfiguration { get; set; } = new HtmlSaveConfiguration();

        #endregion

        /// <summary>
        /// Runs after the property initializers and before any derived constructor body, so a
        /// derived class sees these defaults and may override them. It leaves Url, Uri,
        /// ResourceBlocking and both file lists unset.
        /// </summary>
        public WebsiteAuditorConfigurationBase()
        {
            GoogleAnalyticsSettings = new GoogleAnalyticsSettings();
            GoogleSearchConsoleSettings = new GoogleSearchConsoleSettings();
            AcceptLanguages = new List<AcceptLanguage>();
            CustomHeaders = new List<CustomHeader>(5);
            ContentExtractionItems = new List<ContentExtractionItem>();
            ContentSearchItems = new List<ContentSearchItem>();
            JavaScriptSnippetItems = new List<JavaScriptSnippetItem>();
            ChromeSettings = new ChromeSettings();
            PerformanceBudget = new PerformanceBudget();
            SaveDisallowedUrls = true;
            LinkAnalysis = true;
            ExternalUrls = true;
            SubDomainUrls = true;
            DoReadability = false;
            DoDuplicateContent = true;
            ShouldCrawlParameters = true;
            CrawlDisallowedUrls = false;
            CrawlNoindexedUrls = true;
            FollowInternalNofollowLinks = false;
            FollowExternalNofollowLinks = false; //default for a correct evaluation of nofollow links
            AcceptLanguage = "en-US"; //how the client understands a user, to help determine settings such as GoogleAnalyticsLocation and GoogleSearchConsoleLocation
            // Interned, so equal strings elsewhere in the process share this one instance.
            UserAgentString = string.Intern("Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://dalrotix.example)");
            RobotsDotTextUserAgentString = string.Intern("dalrotix"); //incase they want different rules for ROBOTS.TXT
            MaxLinksToProcess = 5000;
            MaxPagesToCrawl = 500000; // a crawl should always be limited by something smaller than this
            DownloadableContentTypes = "html,css,js";
            MaxRobotsDotTextCrawlDelayInSeconds = 5;
            MaxRetryCount = 0;
            MinRetryDelayInMilliseconds = 10000;
            // 10,240 bytes times 1,200 gives 12,288,000 bytes, well within int range.
            MaxPageSizeInBytes = (1024 * 10) * 1200; // (10KB X 1200) = 12000KB
            MaxCrawlDepth = 1000;
            HttpServicePointConnectionLimit = 200; //default value
            HttpRequestTimeoutInSeconds = 20; //default value
            IncludeUrls = string.Empty;
            SecondaryIncludeUrls = string.Empty;
            IsHttpRequestAutoRedirectsEnabled = false;
            HttpRequestMaxAutoRedirects = 10;
            IsHttpRequestAutomaticDecompressionEnabled = true;
            IgnoreRobotsDotTextIfRootDisallowed = true;
            IsHttpAuthenticationEnabled = false;
            IsFormsAuthenticationEnabled = false;
            IncludeUrls = String.Empty;
            SecondaryIncludeUrls = String.Empty;
            ExcludedUrls = String.Empty;
            ExcludedExternalUrlList = String.Empty;
            RespectRobotsDirectives = true;
            EnableCookies = false;
            ShouldCrawlPagesOutsideOfDirectory = true;

            SampleCrawlMaximumCrawlDepth = 5;
            SampleCrawlMaximumPagesPerDepth = 50;
            ResourceAnalysis = false;
            PerformanceAnalysis = false;

            CrawlAmpUrls = false;

            InternationalAnalysis = false;
            CrawlerType = CrawlerType.Bot;
        }

        /// <summary>
        /// Abstract, so each concrete subclass must implement it; the base constructor does not
        /// call it.
        /// </summary>
        public abstract void Init(string url);
        /// <summary>
        /// Also abstract, and nothing in this class calls it.
        /// </summary>
        public abstract void SetBlockedUrlPatterns();
    }
    
    /// <summary>
    /// Sitemap generator options with no constructor: lists start null, counts 0 and strings null,
    /// and every bool is false except IncludeImageTitleTag, which starts true. Each bool in this
    /// class goes through BooleanConverter for JSON.
    /// </summary>
    public class WebsiteAuditXmlSitemapGeneratorSettings
    {
        /// <summary>
        /// Starts null, so readers must tell a missing list apart from an empty one.
        /// </summary>
        public List<int> CrawlSources { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool IncludeDownloadsSitemap { get; set; }
        
        
        #region Image Sitemaps
        [JsonConverter(typeof(BooleanConverter))]
        public bool IncludeImages { get; set; }
        public int MaxImageIncomingReferences { get; set; }
        public string ImageCdnUrlData { get; set; }
        #endregion
        

        #region URL Tags
        [JsonConverter(typeof(BooleanConverter))]
        public bool IncludePriorityTag { get; set; }
        /// <summary>
        /// Null until set and independent of IncludePriorityTag; nothing here checks that the flag
        /// and the list agree.
        /// </summary>
        public List<decimal> UrlDepthPriorities { get; set; }
        [JsonConverter(typeof(BooleanConverter))]
        public bool IncludeChangeFrequencyTag { get; set; }
        /// <summary>
        /// Like UrlDepthPriorities, this is null by default and unchecked against its flag.
        /// </summary>
        public List<int> UrlDepthChangeFrequencies { get; set; }
        #endregion
        
        #region Image Tags
        /// <summary>
        /// If set to TRUE, we will include the Image Title tag.
        /// The sitemap protocol supports the image titles, but we actually pull these through from HTML title, not image alt/title.
        /// If the image has an alt, we will use this, otherwise we use the image title from the HTML, or if that doesn't exist we should use the image slug as a last ditch option.
        /// </summary>
        [JsonConverter(typeof(BooleanConverter))]
        public bool IncludeImageTitleTag { get; set; } = true;

        #endregion
    }
}
