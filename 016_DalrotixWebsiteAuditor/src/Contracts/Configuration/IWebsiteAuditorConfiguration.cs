/*
 * Full configuration contract for one audit run. It inherits the link-parsing and HTTP-request
 * settings and adds the crawl target, crawl limits and URL filters, URL sources, robots and
 * subdomain handling, the audit modules to run, and Google, Chrome, extraction and blocking
 * settings. Every member except the two methods is a read-write property, so any code holding a
 * reference can change it. Init(string url) and SetBlockedUrlPatterns() are the only methods, and
 * the interface fixes no call order between them.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Configuration.Crawler;
    using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
    using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    /// <summary>
    /// One implementing object can be passed wherever IHyperLinkParserConfiguration or
    /// IWebRequesterConfig is expected.
    /// </summary>
    public interface IWebsiteAuditorConfiguration : IHyperLinkParserConfiguration, IWebRequesterConfig
    {
        long WebsiteAuditLogId { get; set; }
        string Url { get; set; }
        string RootDomainUrl { get; set; }
        string DomainUrl { get; set; }
        bool FirstInFirstOut { get; set; }
        /// <summary>
        /// Held alongside the string Url; nothing in the interface keeps the two in step.
        /// </summary>
        Uri Uri { get; set; }
        string Tld { get; set; }
        CrawlerType CrawlerType { get; set; }
        WebsiteAuditType AuditType { get; set; }
        string VirtualRobotsTxt { get; set; }
        /// <summary>
        /// DoSampleCrawl and its two sample limits are separate from AuditType, whose
        /// WebsiteAuditType also has a Sample member; nothing here links the two.
        /// </summary>
        bool DoSampleCrawl { get; set; }
        int SampleCrawlMaximumCrawlDepth { get; set; }
        int SampleCrawlMaximumPagesPerDepth { get; set; }
        bool ShouldCrawlParameters { get; set; }
        bool ShouldCrawlLazyLoadImages { get; set; }
        bool ShouldCrawlPagesOutsideOfDirectory { get; set; }
        bool EnableLinkCssSelectors { get; set; }
        /// <summary>
        /// Keyed by int; the interface gives no meaning to the keys, and EnableLinkCssSelectors is
        /// a separate switch.
        /// </summary>
        Dictionary<int, string> LinkCssSelectors { get; set; }
        string ExcludedLinkDomCssSelectors { get; set; }
        bool CollectHttpResponseDataWhenExceptionThrown { get; set; }
        bool LimitUrlsPerSecond { get; set; }
        int MaxConcurrentThreadCount { get; set; }
        int MaxUrlsPerSecondCount { get; set; }
        int MaxPagesToCrawl { get; set; }
        int MaxPagesToCrawlPerDomain { get; set; }
        int MaxPageSizeInBytes { get; set; }
        int MaxRobotsDotTextCrawlDelayInSeconds { get; set; }
        /// <summary>
        /// The unit comes from the name: seconds here and in MaxRobotsDotTextCrawlDelayInSeconds,
        /// milliseconds in MinRetryDelayInMilliseconds and MinCrawlDelayPerDomainMilliSeconds.
        /// </summary>
        int CrawlTimeoutSeconds { get; set; }
        string DownloadableContentTypes { get; set; }
        int MaxLinksToProcess { get; set; }
        int MaxCrawlDepth { get; set; }
        int MaxRetryCount { get; set; }
        int MinRetryDelayInMilliseconds { get; set; }
        string IncludedParameters { get; set; }
        string IncludeUrls { get; set; }
        string SecondaryIncludeUrls { get; set; }
        string SeedUrls { get; set; }
        string ExcludedHtmlHosts { get; set; }
        string ExcludedResourceHosts { get; set; }
        string ExcludedUrls { get; set; }
        string ExcludedExternalUrlList { get; set; }
        bool AcceptsHeadRequests { get; set; }
        /// <summary>
        /// Marked [Obsolete], so any code that reads or writes it gets a compiler warning;
        /// XmlSitemaps and CrawlSitemaps sit beside it.
        /// </summary>
        [Obsolete]
        bool ShouldCrawlXmlSitemaps { get; set; }
        string XmlSitemaps { get; set; }
        bool IsFormsAuthenticationEnabled { get; set; }
        bool IgnoreRobotsDotTextIfRootDisallowed { get; set; }
        /// <summary>
        /// Overlaps with IgnoreRobotsDotTextIfRootDisallowed above, and with
        /// RespectRobotsDirectives and CrawlDisallowedUrls from IHyperLinkParserConfiguration; the
        /// interface sets no precedence among them.
        /// </summary>
        RobotsTxtRule RobotsTxtRule { get; set; }
        string RobotsDotTextUserAgentString { get; set; }
        int MinCrawlDelayPerDomainMilliSeconds { get; set; }
        bool InfiniteScroll { get; set; }
        bool SaveDisallowedUrls { get; set; }
        bool LinkAnalysis { get; set; }
        bool ExternalUrls { get; set; }
        /// <summary>
        /// Zero, the default for an unset enum field, is CheckHttpStatus here; None is -1.
        /// </summary>
        SubdomainConfiguration SubdomainConfiguration { get; set; }
        string InternalSubdomains { get; set; }
        string InternalSubdomainInclusions { get; set; }
        string InternalSubdomainExclusions { get; set; }
        AxeSettings AxeSettings { get; set; }
        ContentExtractionOption ContentExtractionOption { get; set; }
        string ContentAreaDomCssSelector { get; set; }
        string HeaderDomCssSelector { get; set; }
        string NavigationDomCssSelector { get; set; }
        string FooterDomCssSelector { get; set; }
        string AsideDomCssSelector { get; set; }
        string BreadcrumbsDomCssSelector { get; set; }
        bool SaveHtml { get; set; }
        int GoogleDays { get; set; }
        GoogleAnalyticsSettings GoogleAnalyticsSettings { get; set; }
        GoogleSearchConsoleSettings GoogleSearchConsoleSettings { get; set; }
        /// <summary>
        /// A list of AcceptLanguage objects, separate from the single AcceptLanguage string
        /// inherited from IWebRequesterConfig.
        /// </summary>
        List<AcceptLanguage> AcceptLanguages { get; set; }
        string BrandKeywords { get; set; }
        bool DoKeywords { get; set; }
        bool DoFrontEndAudit { get; set; }
        int WebVitalsSample { get; set; }
        bool DoChromeUxReport { get; set; }
        bool DoMobileAudit { get; set; }
        bool DoStructuredData { get; set; }
        bool DoContentExtraction { get; set; }
        bool DoContentSearch { get; set; }
        bool DoJavaScriptSnippets { get; set; }
        List<JavaScriptSnippetItem> JavaScriptSnippetItems { get; set; }
        bool DoTechnologiesAudit { get; set; }
        bool DoCodeCoverageAudit { get; set; }
        bool PerformanceInsightsEnabled { get; set; }
        /// <summary>
        /// Both obsolete coverage switches sit beside DoCodeCoverageAudit, and any use of them
        /// raises a compiler warning.
        /// </summary>
        [Obsolete] bool DoCssCoverageAudit { get; set; }
        [Obsolete] bool DoJavaScriptCoverageAudit { get; set; }
        bool DoGoogleAnalyticsAudit { get; set; }
        bool DoGoogleSearchConsoleAudit { get; set; }
        bool DoUrlInspection { get; set; }
        bool DoDuplicateContent { get; set; }
        bool DoSimilarContent { get; set; }
        bool DoSeoAudit { get; set; }
        bool DoResponseVsRender { get; set; }
        bool DoParseTables { get; set; }
        bool DoReadability { get; set; }
        bool DoSecurityAudit { get; set; }
        bool DoAccessibilityAudit { get; set; }
        bool CrawlWebsite { get; set; }
        bool CrawlSitemaps { get; set; }
        bool CrawlUrlList { get; set; }
        bool CrawlGoogleSearchConsole { get; set; }
        bool FollowAllHttpRequestRedirects { get; set; }
        bool CrawlGoogleAnalytics { get; set; }
        List<UrlSourceFile> XmlSitemapFiles { get; set; }
        List<UrlSourceFile> UrlListFiles { get; set; }
        /// <summary>
        /// The obsolete message points to ResourceBlockingSettings.CustomAllowedDomains, which is
        /// reached here through the ResourceBlocking property.
        /// </summary>
        [Obsolete("Use ResourceBlockingSettings.CustomAllowedDomains instead")]
        string CdnHosts { get; set; }
        bool BlockThirdPartyTrackingScripts { get; set; }
        ResourceBlockingSettings ResourceBlocking { get; set; }
        bool EntireSiteIsAmp { get; set; }
        List<ContentExtractionItem> ContentExtractionItems { get; set; }
        List<ContentSearchItem> ContentSearchItems { get; set; }
        string IgnoredHints { get; set; }
        string UnIgnoredHints { get; set; }
        bool IsMobile { get; set; }
        ChromeSettings ChromeSettings { get; set; }
        PerformanceBudget PerformanceBudget { get; set; }
        bool CheckSpellings { get; set; }
        bool CheckSpellingsAuto { get; set; }
        string CheckSpellingsLanguageCode { get; set; }
        bool SaveContent { get; set; }
        HtmlSaveConfiguration HtmlSaveConfiguration { get; set; }
        string ContentAreaDomNotCssSelector { get; set; }
        /// <summary>
        /// ReadOnlyCollection stops callers from adding to the list through this type, but the
        /// setter still lets the whole collection be replaced.
        /// </summary>
        ReadOnlyCollection<string> BlockedUrlPatterns { get; set; }
        ReadOnlyCollection<string> BlockedUrlPatternsForWebVitals { get; set; }
        /// <summary>
        /// A string-to-string map, separate from the CustomHeaders list inherited from
        /// IWebRequesterConfig.
        /// </summary>
        Dictionary<string, string> HttpHeaders { get; set; }
        string AxeBuilderSettings { get; set; }
        /// <summary>
        /// These three timeouts name no unit, so check their readers before changing a value.
        /// </summary>
        int CrawlerTaskTimeout { get; set; }
        int ChromeTaskTokenTimeout { get; set; }
        int ChromeConsideredLoadedTimeout { get; set; }
        bool EnableStealthMode { get; set; }
        bool EnableJavaScriptErrors { get; set; }
        bool EnableConsoleMessages { get; set; }
        bool EnableAccessibilityHeapSampling { get; set; }

        /// <summary>
        /// Init takes the target as a plain string, while Url and Uri are separate properties; the
        /// interface does not say which of them it fills.
        /// </summary>
        void Init(string url);
        void SetBlockedUrlPatterns();
    }
}
