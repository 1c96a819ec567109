/*
 * Holds every option for one website audit crawl as a flat, mutable object serialized with
 * System.Text.Json, with most numbers and flags going through IntConverter, BooleanConverter or
 * NullableBooleanConverter. The constructor and property initializers supply defaults, and
 * deserialization then overwrites them wherever the JSON has a value, including null for reference
 * types. SyncSettings normalizes a loaded object: it resolves subdomain handling through
 * InitSubdomainConfiguration, restores a null template list, derives ResourceBlocking from the
 * older tracking-script flag and forces a few values. IgnoredHintIds and StoresHtmlRows compute
 * their answers from the current property values on each call.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration;

using Dalrotix.Configuration.Crawler;
using Dalrotix.Json.Convertors;
using System;
using System.Linq;
using System.Text.Json.Serialization;
using WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using WebsiteAuditor.Contracts.Google.GoogleSearchConsole;
using WebsiteAuditor.Contracts.Google.GoogleSheets;

/// <summary>
/// Only the parameterless constructor is declared, so System.Text.Json first builds an object with
/// the defaults below. Any property the JSON omits keeps its default value.
/// </summary>
public class WebsiteAuditCrawlSettings
{
    [JsonConverter(typeof(IntConverter))] public int WebVitalsSample { get; set; } = 10;
    /// <summary>
    /// The constructor copies this value and GoogleSearchConsoleUrlLimit into the nested Google
    /// settings objects. Property initializers run before the constructor body, so the copies
    /// receive 100000. Later changes to these two properties do not reach the nested objects.
    /// </summary>
    [JsonConverter(typeof(IntConverter))] public int GoogleAnalyticsUrlLimit { get; set; } = 100000;
    [JsonConverter(typeof(IntConverter))] public int GoogleSearchConsoleUrlLimit { get; set; } = 100000;

    public string MobileDeviceName { get; set; } = "Moto G4";


    [JsonConverter(typeof(IntConverter))] public int ChromeLoadTimeout { get; set; } = 60;
    public PerformanceBudget PerformanceBudget { get; set; } = new PerformanceBudget();

    [JsonConverter(typeof(BooleanConverter))] public bool UseCrawlTimeStatistics { get; set; } = true;

    public System.Collections.Generic.List<string> CmsPlatforms { get; set; } = new System.Collections.Generic.List<string>();

    /// <summary>
    /// Starts as an empty list, but a JSON null replaces it with null. SyncSettings puts an empty
    /// list back in that case.
    /// </summary>
    public System.Collections.Generic.List<TemplateSelector> TemplateSelectors { get; set; } = new System.Collections.Generic.List<TemplateSelector>();

    /// <summary>
    /// Sets the crawl defaults. Deserialization can overwrite every assignment here afterwards, so
    /// any value that must hold after loading has to be enforced in SyncSettings instead.
    /// </summary>
    public WebsiteAuditCrawlSettings()
    {
        CrawlerType = CrawlerType.Bot;
        CrawlPagesOutsideOfDirectory = true;
        this.AcceptLanguage = "en-US";
        DoSaveDisallowedUrls = false;
        MaximumPagesToCrawl = 500000;
        MaximumPageSizeInBytes = 256000;
        MaximumCrawlDepth = 50;
        MaximumRetryCount = 1;
        MinimumRetryDelayInMilliseconds = 2000;
        JavaScriptRenderingTimeout = 1;
        RequiresCookies = false;
        // Caps the default thread count at five and uses fewer threads on small machines. For
        // example, 8 processors give 5 threads and 2 processors give 2.
        MaximumNumberThreads = Math.Min(Environment.ProcessorCount, 5);
        DoCompressedLinkAnalysis = true;
        // LimitUrlsPerSecond is not set here, so it starts as false even though this rate has a
        // default of 5.
        MaximumNumberUrlsPerSecond = 5;
        RedirectsToFollow = 10;
        HttpResponseTimeout = 10;
        BlockThirdPartyTrackingScripts = true;
        CrawlWebsite = true;
        DoSeoAudit = true;
        DoSecurity = false;
        DoTechnologies = true;
        DoCrawlDisallowedUrls = false;
        AuditNoindexedUrls = true;
        DoFollowInternalNofollowUrls = false;
        DoFollowExternalNofollowUrls = false;
        DontCrawlAlternateUrls = true;
        DoResourceAnalysis = false;
        SampleCrawlMaximumCrawlDepth = 5;
        SampleCrawlMaximumPagesPerDepth = 50;
        DoDuplicateContent = true;
        DoNearDuplicateContent = false;
        DoImageAnalysis = true;
        DoHtmlTemplateAnalysis = true;
        DoCssAnalysis = true;
        DoJavaScriptAnalysis = true;
        DoPluginsAnalysis = true;
        DoVideoAnalysis = true;
        DoAudioAnalysis = true;
        DoFontAnalysis = true;
        DoIframeAnalysis = true;
        DoLinkAnalysis = true;
#pragma warning disable CS0612
        DisableUrlRankAnalysis = false;
#pragma warning restore CS0612
        DoExternalUrls = false;
        ParseTables = false;
        // string.Intern returns the pooled instance for a literal. CustomUserAgent two lines down
        // uses the identical literal, so both properties start as the same string instance. The
        // two bot strings share an instance in the same way.
        UserAgentString = string.Intern("Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://crawler.example)");
        BotUserAgentString = string.Intern("dalrotix");
        CustomUserAgent = string.Intern("Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/W.X.Y.Z Safari/537.36 (compatible; Dalrotix/1.1; +https://crawler.example)");
        CustomBotUserAgent = string.Intern("dalrotix");
        RespectRobotsDirectives = true;
        // These list settings start as empty strings rather than null, so a freshly constructed
        // object can be read as text without null checks. Values loaded from JSON can still be
        // null.
        ExcludedUrlList = string.Empty;
        ExcludedExternalUrlList = string.Empty;
        IncludeUrlList = string.Empty;
        SecondaryIncludeUrlList = string.Empty;
        SeedUrlList = string.Empty;
        IncludedParameters = string.Empty;
        // Parameter crawling is on by default while IncludedParameters stays empty; the two are
        // stored as separate settings.
        CrawlParameters = true;
        this.AxeSettings = new AxeSettings();
        GoogleDays = 30;
        // The window ends yesterday and spans GoogleDays days. With GoogleDays = 30,
        // GoogleFromDate is today minus 31 days and GoogleToDate is today minus 1 day, both at
        // midnight because DateTime.Today is used, so today itself is never included.
        GoogleFromDate = DateTime.Today.AddDays(-(GoogleDays + 1));
        GoogleToDate = GoogleFromDate.AddDays(GoogleDays);
        GoogleAnalyticsSettings = new GoogleAnalyticsSettings();
        // GoogleDays and the URL limits are copied by value into each nested settings object. The
        // nested objects and these top-level properties can therefore diverge after construction
        // or deserialization.
        GoogleAnalyticsSettings.Days = GoogleDays;
        GoogleAnalyticsSettings.UrlLimit = GoogleAnalyticsUrlLimit;
        GoogleSearchConsoleSettings = new GoogleSearchConsoleSettings();
        GoogleSearchConsoleSettings.Days = GoogleDays;
        GoogleSearchConsoleSettings.UrlLimit = GoogleSearchConsoleUrlLimit;
        // SyncSettings calls SyncExportTypes on this object, so it must still be non-null when
        // SyncSettings runs.
        GoogleSheetsSettings = new GoogleSheetsSettings();
    }

    #region CrawlItems

    [JsonConverter(typeof(BooleanConverter))] public bool FirstInFirstOut { get; set; }
    [JsonConverter(typeof(BooleanConverter))] public bool SkipLargeSiteChecks { get; set; }
    [JsonConverter(typeof(BooleanConverter))] public bool TryFixingHtml { get; set; }
    [JsonConverter(typeof(BooleanConverter))] public bool IsMobile { get; set; }
    [JsonConverter(typeof(BooleanConverter))] public bool EnableInfiniteScroll { get; set; }
    [JsonConverter(typeof(BooleanConverter))] public bool StagingSite { get; set; }
    [JsonConverter(typeof(BooleanConverter))] public bool RewriteStagingCanonicalUrls { get; set; }
    /// <summary>
    /// Not set by the constructor, so it stays 0 until assigned or loaded.
    /// </summary>
    public long WebsiteAuditLogId { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlWebsite { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlSitemaps { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlUrlList { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlPastedUrls { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlGoogleSearchConsole { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlGoogleAnalytics { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoDuplicateContent { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoNearDuplicateContent { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoNearDuplicateContentNotSelected { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoReadability { get; set; }

    /// <summary>
    /// Nullable so that a stored null stays distinct from false. The constructor sets false, but
    /// JSON can leave it null, so readers must handle all three states.
    /// </summary>
    [JsonConverter(typeof(NullableBooleanConverter))]
    public bool? ParseTables { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoFrontend { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoTechnologies { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoSpeedIndex { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoMissingChromeGoogleBotFeatureAudit { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoSecurity { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoAccessibility { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoSampleCrawl { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoLinkAnalysis { get; set; }

    /// <summary>
    /// This was a configurable option prior to 3.0, but is now deprecated.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    [Obsolete]
    public bool DisableUrlRankAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoCompressedLinkAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoExternalUrls { get; set; }

    /// <summary>
    /// These free-text subdomain lists are not set by the constructor and stay null unless they are
    /// loaded or assigned.
    /// </summary>
    public string InternalSubdomainExclusions { get; set; }
    public string InternalSubdomainInclusions { get; set; }
    /// <summary>
    /// The constructor leaves this at the enum's default value. InitSubdomainConfiguration fills it
    /// in from the obsolete DoSubDomainUrls and TreatSubdomainsAsInternal flags, but only while it
    /// still equals None.
    /// </summary>
    public SubdomainConfiguration SubdomainConfiguration { get; set; }

    /// <summary>
    /// OBSOLETE - used in the wizard as: InternalSubdomains
    /// Only read as a fallback when SubdomainConfiguration has not been set.
    /// </summary>
    [Obsolete]
    [JsonConverter(typeof(BooleanConverter))]
    public bool DoSubDomainUrls { get; set; }

    /// <summary>
    /// OBSOLETE - used in the wizard as: CheckSubdomains
    /// Only read as a fallback when SubdomainConfiguration has not been set.
    /// </summary>
    [Obsolete]
    [JsonConverter(typeof(BooleanConverter))]
    public bool TreatSubdomainsAsInternal { get; set; }

    /// <summary>
    /// OBSOLETE - used in the wizard as: IncludeSubdomains.
    /// </summary>
    [Obsolete]
    public string InternalSubdomains { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoResourceAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoImageAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoHtmlTemplateAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoCssAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoJavaScriptAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoPluginsAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoVideoAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoAudioAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoIframeAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoFontAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoInternationalAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoMobileAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoAmpAnalysis { get; set; }
    [JsonConverter(typeof(BooleanConverter))]
    public bool DoSeoAudit { get; set; }
    [JsonConverter(typeof(BooleanConverter))]
    public bool DoSocial { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoResponseVsRender { get; set; }
    [JsonConverter(typeof(BooleanConverter))]
    public bool EntireSiteIsAmp { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoSitemapAnalysis { get; set; }

    /// <remarks>
    /// This is deprecated, now we always store and serialize - based on internal ProjectSettings props.
    /// I initially implemented it for conflicting robots.txt - so could either follow all, or follow only allowed URL's.
    /// I figured the "default" should be to capture all URL's - including disallowed.
    /// Now it's been included in export, created a whole load of hassle.
    /// </remarks>
    [JsonConverter(typeof(BooleanConverter))]
    public bool DoSaveDisallowedUrls { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoKeywordsAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoChromeUxReportAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoCodeCoverageAnalysis { get; set; }

    [Obsolete]
    [JsonConverter(typeof(BooleanConverter))]
    public bool DoJavaScriptCoverageAnalysis { get; set; }

    [Obsolete]
    [JsonConverter(typeof(BooleanConverter))]
    public bool DoCssCoverageAnalysis { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool KeepJavaScriptQueryStringParams { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool KeepStyleSheetQueryStringParams { get; set; }

    #endregion

    #region Url

    /// <summary>
    /// Neither Url nor Tld gets a default; both are null until assigned or loaded.
    /// </summary>
    public string Url { get; set; }

    public string Tld { get; set; }
    #endregion

    #region Crawl config

    public string AcceptLanguage { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool AcceptsHeadRequests { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int SampleCrawlMaximumCrawlDepth { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int SampleCrawlMaximumPagesPerDepth { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int JavaScriptRenderingTimeout { get; set; }

    public string BrandKeywordList { get; set; }
    #endregion

    #region Advanced

    /// <summary>
    /// The constructor sets CrawlerType to Bot, but leaves AuditType at its enum default.
    /// </summary>
    public CrawlerType CrawlerType { get; set; }

    public WebsiteAuditType AuditType { get; set; }

    /// <summary>
    /// Not set by the constructor, unlike MaximumNumberThreads, which receives the processor-based
    /// default.
    /// </summary>
    [JsonConverter(typeof(IntConverter))]
    public int MaximumThreads { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool LimitUrlsPerSecond { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int MaximumNumberUrlsPerSecond { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int MaximumNumberThreads { get; set; }

    public string VirtualRobotsTxt { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int MaximumPagesToCrawl { get; set; }

    /// <remarks>
    /// This is using a bytes value. So 64KB file = 65536 bytes.
    /// </remarks>
    [JsonConverter(typeof(IntConverter))]
    public int MaximumPageSizeInBytes { get; set; }

    /// <summary>
    /// This is like "3 deep" crawl
    /// </summary>
    [JsonConverter(typeof(IntConverter))]
    public int MaximumCrawlDepth { get; set; }

    public string IncludedParameters { get; set; }

    public string IncludeUrlList { get; set; }
    public string SecondaryIncludeUrlList { get; set; }
    public string SeedUrlList { get; set; }

    /// <summary>
    /// Left null by the constructor, unlike most list properties here, which start empty.
    /// PastedUrlsCount is a separate stored value and is not derived from this list.
    /// </summary>
    public System.Collections.Generic.List<string> PastedUrlsSample { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int PastedUrlsCount { get; set; }

    public string ExcludedHtmlHostList { get; set; }

    public string ExcludedResourceHostList { get; set; }

    public string ExcludedUrlList { get; set; }

    public string ExcludedExternalUrlList { get; set; }

    public string ExcludedGoogleParameters { get; set; }
    #endregion

    #region Proxy

    [JsonConverter(typeof(IntConverter))]
    public int ProxyPort { get; set; }

    public string ProxyHost { get; set; }

    public string ProxyUsername { get; set; }

    public string ProxyPassword { get; set; }

    /// <summary>
    /// This is the only port property here without IntConverter, so it uses the serializer's
    /// default number handling.
    /// </summary>
    public int LocalProxyPort { get; set; }

    #endregion

    #region HTTP Auth

    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableHttpAuthentication { get; set; }
    public string HttpUsername { get; set; }

    public string HttpPassword { get; set; }

    public HttpAuthType HttpAuthType { get; set; }

    #endregion

    #region User Agent

    [JsonConverter(typeof(BooleanConverter))]
    public bool RespectRobotsDirectives { get; set; }

    public string BotUserAgentString { get; set; }

    public string UserAgentString { get; set; }

    public string CustomUserAgent { get; set; }

    public string CustomBotUserAgent { get; set; }
    #endregion

    #region Error Handling

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlPagesOutsideOfDirectory { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool RequiresCookies { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int MaximumRetryCount { get; set; }

    /// <summary>
    /// The time in milliseconds to wait between retries.
    /// </summary>
    /// <remarks>
    /// If we sent a ton of requests one after another - there's a chance it could be because the failing request is happening
    /// when the server/network is at a momentary capacity. Waiting a brief period of time may solve the issue.
    ///
    /// Also, if there's a lot of 429s - the HttpClient can delay (as per the crawl delay)
    /// </remarks>
    [JsonConverter(typeof(IntConverter))]
    public int MinimumRetryDelayInMilliseconds { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int RedirectsToFollow { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool FollowAllRedirects { get; set; }

    /// <summary>
    /// Defaults to 10. SyncSettings also rewrites a loaded value of exactly 20 to 10 and keeps any
    /// other value.
    /// </summary>
    [JsonConverter(typeof(IntConverter))]
    public int HttpResponseTimeout { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoCrawlDisallowedUrls { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool AuditNoindexedUrls { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoFollowInternalNofollowUrls { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoFollowExternalNofollowUrls { get; set; }
    #endregion

    #region Screenshots

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoSaveHtml { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool SaveHtmlUncompressed { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoScreenShots { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool AutoSelectScreenShot { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoDesktopScreenShot { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoMobileScreenShot { get; set; }

    public string ScreenShotSavePath { get; set; }

    #endregion

    #region Integrations

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoGoogleAnalytics { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoGoogleSearchConsole { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoUrlInspection { get; set; }

    #endregion

    #region Crawl Behaviour

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlParameters { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    [Obsolete]
    public bool CrawlImageSrcsets { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlLazyLoadImages { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DontCrawlCanonicalUrls { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DontCrawlPaginationUrls { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool IgnoreNoindex { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DontCrawlAlternateUrls { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CollectHttpResponseDataWhenClientExceptionThrown { get; set; }
    #endregion

    #region PublicInnerClasses

    public AxeSettings AxeSettings { get; set; }

    #endregion

    #region Google

    /// <summary>
    /// GoogleFromDate and GoogleToDate are set once by the constructor from GoogleDays.
    /// Deserialized values replace them, and nothing in this class recalculates them when
    /// GoogleDays changes.
    /// </summary>
    public DateTime GoogleFromDate { get; set; }

    public DateTime GoogleToDate { get; set; }

    /// <summary>
    /// Used for GSC and GA pull in number of days.
    /// </summary>
    [JsonConverter(typeof(IntConverter))]
    public int GoogleDays { get; set; }

    /// <summary>
    /// Each nested Google settings object is created in the constructor. Loading JSON can replace
    /// it with an object that carries its own Days and UrlLimit values.
    /// </summary>
    public GoogleAnalyticsSettings GoogleAnalyticsSettings { get; set; }

    public GoogleSearchConsoleSettings GoogleSearchConsoleSettings { get; set; }

    public GoogleSheetsSettings GoogleSheetsSettings { get; set; }
    #endregion

    #region Lists

    /// <summary>
    /// These lists start empty, so a constructed object can be enumerated at once. JSON that sets
    /// them to null leaves them null, because SyncSettings restores only TemplateSelectors.
    /// </summary>
    public System.Collections.Generic.List<AcceptLanguage> AcceptLanguages { get; set; } = new System.Collections.Generic.List<AcceptLanguage>();

    public System.Collections.Generic.List<CustomHeader> CustomHeaders { get; set; } = new System.Collections.Generic.List<CustomHeader>();

    public System.Collections.Generic.List<UrlPathLimit> UrlPathLimits { get; set; } = new System.Collections.Generic.List<UrlPathLimit>();

    #endregion

    #region Hints

    /// <summary>
    /// These hint thresholds get their defaults from property initializers rather than the
    /// constructor. Both run before deserialization, so JSON that omits a threshold keeps the value
    /// shown.
    /// </summary>
    [JsonConverter(typeof(IntConverter))]
    public int TitleTooShort { get; set; } = 40;

    [JsonConverter(typeof(IntConverter))]
    public int TitleTooLong { get; set; } = 60;

    [JsonConverter(typeof(IntConverter))]
    public int MetaDescriptionTooShort { get; set; } = 110;

    [JsonConverter(typeof(IntConverter))]
    public int MetaDescriptionTooLong { get; set; } = 170;

    [JsonConverter(typeof(IntConverter))]
    public int Header1TooShort { get; set; } = 3;

    [JsonConverter(typeof(IntConverter))]
    public int Header1TooLong { get; set; } = 10;

    #endregion

    #region Sitemaps

    public string XmlSitemapList { get; set; }

    public System.Collections.Generic.List<UrlSourceFile> XmlSitemapFiles { get; set; } = new System.Collections.Generic.List<UrlSourceFile>();

    [Obsolete("Use ResourceBlockingSettings.CustomAllowedDomains instead")]
    public string CdnHosts { get; set; }

    #endregion

    #region Url Lists

    /// <summary>
    /// Starts empty like XmlSitemapFiles. Each holds UrlSourceFile entries for its own source.
    /// </summary>
    public System.Collections.Generic.List<UrlSourceFile> UrlListFiles { get; set; } = new System.Collections.Generic.List<UrlSourceFile>();

    #endregion

    #region Content extraction

    /// <summary>
    /// This list and ContentExtractionItems further down are separate properties with different
    /// element types, and nothing in this class keeps them in step.
    /// </summary>
    public System.Collections.Generic.List<Scraper.ContentScraperSettings> ContentExtractionSettings { get; set; } = new System.Collections.Generic.List<Scraper.ContentScraperSettings>();

    #endregion

    /// <summary>
    /// Track blocking tracking scripts using Chrome - enabled by default (v2.3.3)
    /// </summary>
    [JsonConverter(typeof(NullableBooleanConverter))]
    public bool? BlockThirdPartyTrackingScripts { get; set; }

    /// <summary>
    /// Comprehensive resource blocking settings - replaces BlockThirdPartyTrackingScripts
    /// </summary>
    public ResourceBlockingSettings ResourceBlocking { get; set; }

    #region Forms Authentication

    /// <summary>
    /// Is `true` if we're logging in using cookies. Need to clear all cookies on audit finish.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool IsFormsAuthentication { get; set; }

    ///<summary>
    ///True when we have HTTP response cookies.
    ///</summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool HasFormsAuthenticationCookies { get; set; }

    ///<summary>
    ///Last date used.
    ///</summary>
    public DateTime? FormsAuthenticationLastUsed { get; set; }

    #endregion

    #region Exports

    [JsonConverter(typeof(BooleanConverter))]
    public bool ExportAllReports { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool RewriteRemoveAllParameters { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool RewriteLowerCaseUris { get; set; }

    public string RewriteParametersToRemove { get; set; }

    #endregion

    #region Schema

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoSchema { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoSaveThingReferenceStubs { get; set; }

    #endregion

    #region Content Extraction

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoContentExtraction { get; set; }

    /// <summary>
    /// CleanUpContentExtractionItems walks this list and rewrites the regex patterns of its entries
    /// in place.
    /// </summary>
    public System.Collections.Generic.List<ContentExtractionItem> ContentExtractionItems { get; set; } = new System.Collections.Generic.List<ContentExtractionItem>();
    #endregion

    #region Content Search

    /// <summary>
    /// Strings/Regex to search
    /// </summary>
    public System.Collections.Generic.List<ContentSearchItem> ContentSearchItems { get; set; } = new System.Collections.Generic.List<ContentSearchItem>();

    /// <summary>
    /// This is basically a merged list of custom searches (done via table)
    /// For display of what searches were conducted only.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Collections.Generic.List<ContentSearchItem> DisplayContentSearchItems { get; set; }
    #endregion

    #region Content Search

    /// <summary>
    /// The switch is stored apart from ContentSearchItems; an empty item list and an enabled switch
    /// can coexist.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool DoContentSearch { get; set; }
    #endregion

    #region JavaScript Snippets

    [JsonConverter(typeof(BooleanConverter))]
    public bool DoJavaScriptSnippets { get; set; }

    public System.Collections.Generic.List<JavaScriptSnippetItem> JavaScriptSnippetItems { get; set; } = new System.Collections.Generic.List<JavaScriptSnippetItem>();
    #endregion

    #region Post Audit

    [JsonConverter(typeof(BooleanConverter))]
    public bool SkipExports { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool SaveExportsPostAudit { get; set; }

    public string SelectedPostAuditSaveExportLocation { get; set; }

    public string PostAuditSaveExportLocation { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool SaveAuditProjectPostAudit { get; set; }

    public string SelectedPostAuditSaveProjectLocation { get; set; }

    public string PostAuditSaveProjectLocation { get; set; }

    /// <summary>
    /// IgnoredHints is newline-separated text that IgnoredHintIds parses. UnIgnoredHints is kept as
    /// plain text, and nothing in this class parses it.
    /// </summary>
    public string IgnoredHints { get; set; }

    public string UnIgnoredHints { get; set; }

    /// <summary>
    /// The set of hint ids listed in IgnoredHints, one per line.
    /// </summary>
    public System.Collections.Generic.HashSet<string> IgnoredHintIds
    {
        // Builds a new set on every read, so changes a caller makes to the returned set do not
        // alter IgnoredHints. Code that checks many hints should read the property once and reuse
        // the set.
        get
        {
            // Null or empty text gives an empty set rather than null, so callers can use Contains
            // directly.
            if (string.IsNullOrEmpty(IgnoredHints))
            {
                return new System.Collections.Generic.HashSet<string>();
            }

            // Trim also removes the carriage return left by CRLF line endings, and the set drops
            // duplicates. For example, "a\r\nb\na" gives the set {"a", "b"}.
            return new System.Collections.Generic.HashSet<string>(IgnoredHints.Split('\n').Select(s => s.Trim()));
        }
    }
    #endregion

    #region Performance Profile
    public NetworkSpeed NetworkSpeed { get; set; }

    public WaitUntilChromeNavigation WaitUntilNavigation { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableShadowDom { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableFlattenIframes { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableSessionIsolation { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool CheckConsoleMessages { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableServiceWorkers { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool EnableHeadfullChrome { get; set; }
    #endregion

    #region Extra Properties
    /// <remarks>
    /// We've started storing noindexed URL's by default, unless they are `crawled-history` URL's.
    /// As this enters the state where we are using them as part of the data model - we want to
    /// automatically enable  'DoCrawlNoindexedUrls' for existing audits (?)
    /// </remarks>
    [JsonConverter(typeof(BooleanConverter))]
    public bool DoCrawlNoindexedUrls { get; set; }
    #endregion

    #region Notifications

    [JsonConverter(typeof(BooleanConverter))] public bool SendFinishedEmail { get; set; }

    public string AlertEmailAddress { get; set; }

    #endregion

    #region For an existing audit - stop the capture of certain external URLs (images)
    /// <summary>
    /// Explicitly false, which matches the bool default. The value is only stored and serialized
    /// here.
    /// </summary>
    [JsonConverter(typeof(BooleanConverter))]
    public bool CrawlerTypeChangedToChrome { get;set; } = false;
    #endregion

    /// <summary>
    /// Nullable so that a missing value (null) can be told apart from an explicit false.
    /// </summary>
    [JsonConverter(typeof(NullableBooleanConverter))]
    public bool? NotFirstLoad { get; set; }
    #region Spellchecker
    [JsonConverter(typeof(BooleanConverter))]
    public bool SpellChecker { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool SpellCheckerAuto { get; set; }

    public string SpellCheckerLanguageCode { get; set; }
    #endregion

    #region HTML Extraction Settings

    public string ContentAreaDomCssSelector { get; set; }

    public string HeaderDomCssSelector { get; set; }

    public string NavigationDomCssSelector { get; set; }

    public string FooterDomCssSelector { get; set; }

    public string AsideDomCssSelector { get; set; }

    public string BreadcrumbsDomCssSelector { get; set; }

    /// <summary>
    /// Starts as an instance, but StoresHtmlRows still reads it through ?. because JSON can set it
    /// to null.
    /// </summary>
    public HtmlSaveConfiguration HtmlSaveConfiguration { get; set; } = new HtmlSaveConfiguration();

    /// <summary>
    /// Determines if HTML rows are stored for the audit.
    /// </summary>
    /// <returns>
    /// True when HTML rows are stored.
    /// </returns>
    public bool StoresHtmlRows()
    {
        // With both the SEO audit and response-vs-render enabled, rows are stored whatever the
        // HTML save settings say.
        if (DoSeoAudit && DoResponseVsRender)
        {
            return true;
        }

        // Otherwise rows are stored only when DoSaveHtml is on and no save directory is
        // configured; a null HtmlSaveConfiguration counts as no directory. For example, with
        // DoSaveHtml true, a set SaveDirectory gives false and an empty one gives true.
        return DoSaveHtml && string.IsNullOrEmpty(HtmlSaveConfiguration?.SaveDirectory);
    }

    #endregion

    #region XML Sitemap Generator

    [JsonConverter(typeof(BooleanConverter))]
    public bool SaveContent { get; set; }

    public WebsiteAuditXmlSitemapGeneratorSettings XmlSitemapGeneratorSettings { get; set; }

    #endregion

    public string ContentAreaDomNotCssSelector { get; set; }
    public string ExcludedLinkDomCssSelectors { get; set; }

    /// <summary>
    /// No default is set, so this stays 0 unless loaded or assigned.
    /// </summary>
    [JsonConverter(typeof(IntConverter))]
    public int HtmlRenderWaitMs { get; set; }

    /// <summary>
    /// Normalizes a loaded object in place, and the order of steps matters. The tracking-script
    /// flag is set to true when null before ResourceBlocking is derived from it. A null flag
    /// therefore yields the AllTracking, AnalyticsAndTagManagers and AdsAndRetargeting categories,
    /// and only an explicit false yields None. An existing ResourceBlocking object is never
    /// replaced, so the legacy flag has no effect once one is present.
    /// </summary>
    public void SyncSettings()
    {
        // Keeps SubdomainConfiguration if it is already set; otherwise derives it from the
        // obsolete subdomain flags.
        InitSubdomainConfiguration();

        // Ensure lists are initialized after JSON deserialization
        TemplateSelectors ??= new System.Collections.Generic.List<TemplateSelector>();

        // Requires GoogleSheetsSettings to be non-null. The constructor ensures this, but JSON
        // that sets it to null does not.
        GoogleSheetsSettings.SyncExportTypes();

        // Initialize tracking script blocking if not already set
        BlockThirdPartyTrackingScripts ??= true; // Default to enabled for security and privacy

        // Migrate legacy boolean to comprehensive settings if not already set
        this.ResourceBlocking ??= new ResourceBlockingSettings
        {
            EnabledCategories = BlockThirdPartyTrackingScripts == false 
                ? ResourceBlockingCategory.None 
                : ResourceBlockingCategory.AllTracking
                  | ResourceBlockingCategory.AnalyticsAndTagManagers
                  | ResourceBlockingCategory.AdsAndRetargeting,
        };

        // Both this line and the next discard the loaded values, so a saved false for either
        // option does not survive SyncSettings.
        this.DoMobileScreenShot = true; //'Mobile screenshots' will always be enabled.

        this.DoCrawlNoindexedUrls = true; // HACK: Always enable crawl noindexed URL's - it's the default everywhere else...
        
        // Fix problematic HttpResponseTimeout values
        if (HttpResponseTimeout == 20)
        {
            // Only the exact value 20 is changed; for example, 15 or 30 stay as loaded.
            HttpResponseTimeout = 10;
        }
    }

    /// <summary>
    /// Rewrites the patterns of content extraction items through
    /// RegexCleaner.ReplaceInvalidSingleForwardSlash. Items of other data types, and regex items
    /// with a null or empty pattern, are left untouched. The items are changed in place, so every
    /// holder of the list sees the new patterns.
    /// </summary>
    public void CleanUpContentExtractionItems()
    {
        foreach (var contentExtractionItem in ContentExtractionItems)
        {
            // Both conditions must hold, so the cleaner only ever receives a non-empty pattern
            // from a regex item.
            if (contentExtractionItem.Data == ContentExtractionDataType.Regex
                && !string.IsNullOrEmpty(contentExtractionItem.RegexPattern))
            {
                contentExtractionItem.RegexPattern = Common.Utilities.RegexCleaner.ReplaceInvalidSingleForwardSlash(contentExtractionItem.RegexPattern);
            }
        }
    }


    /// <summary>
    /// Maps the obsolete flags to SubdomainConfiguration, and any value other than None counts as a
    /// choice already made and is kept. From None, DoSubDomainUrls false gives Exclude.
    /// DoSubDomainUrls true gives CheckHttpStatus, which becomes TreatAsInternal when
    /// TreatSubdomainsAsInternal is also true. TreatSubdomainsAsInternal on its own, without
    /// DoSubDomainUrls, is ignored.
    /// </summary>
    public void InitSubdomainConfiguration()
    {
        if (this.SubdomainConfiguration != SubdomainConfiguration.None)
        {
            return;
        }

        // Handle the deprecated properties - set the new props if they haven't been set yet (since v2.7)
        if (DoSubDomainUrls)
        {
            // CheckHttpStatus is the base value for the legacy flag and is replaced just below
            // when subdomains are also treated as internal.
            this.SubdomainConfiguration = SubdomainConfiguration.CheckHttpStatus;

            if (TreatSubdomainsAsInternal)
            {
                this.SubdomainConfiguration = SubdomainConfiguration.TreatAsInternal;
            }

            // You can't do anything about the legacy "internal subdomains" setting - it will always be respected by any
            // of these sub-domain configuration settings.
        }
        else
        {
            // Default to "exclude" for all subdomains outside of the crawled hostname.
            this.SubdomainConfiguration = SubdomainConfiguration.Exclude;
        }
    }
}
