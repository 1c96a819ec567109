/*
 * Holds every option of one website audit crawl as a flat, mutable request model: feature
 * switches, numeric limits and thresholds, Google data-source settings and date ranges, lists of
 * extraction and search items, and free-text settings. Nothing here validates or links one option
 * to another, so any mix of values can arrive and be passed on. The one piece of logic is
 * IgnoredHintIds, which is rebuilt from IgnoredHints on every read. Only a few members have
 * initializers; every other member starts at its language default: false, zero, null, the enum's
 * zero value or DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Dalrotix.Common.Extensions;
using Dalrotix.Configuration.Crawler;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Scraper;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSheets;

namespace Dalrotix.Core.Api.Requests
{
    /// <summary>
    /// Plain settings bag with public getters and setters; conflicting flags, such as
    /// DontCrawlCanonicalUrls alongside other crawl switches, are not resolved here and are left
    /// for whatever consumes the request.
    /// </summary>
    public class WebsiteAuditCrawlSettings
    {
        /// <summary>
        /// The only member with an explicit JSON name, so its wire name stays "axe_settings" even
        /// if the C# property is renamed. Every other property takes its JSON name from the
        /// serializer's naming policy, so renaming one of them changes the wire format.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public AxeSettings? AxeSettings { get; set; }
        public bool AuditNoindexedUrls { get; set; }
        public bool AutoSelectScreenShot { get; set; }
        public bool CheckConsoleMessages { get; set; }
        public bool CrawlerTypeChangedToChrome { get; set; }
        public bool CrawlGoogleAnalytics { get; set; }
        public bool CrawlGoogleSearchConsole { get; set; }
        public bool CrawlImageSrcsets { get; set; }
        public bool CrawlPagesOutsideOfDirectory { get; set; }
        public bool CrawlParameters { get; set; }
        public bool CrawlSitemaps { get; set; }
        public bool CrawlUrlList { get; set; }
        public bool CrawlWebsite { get; set; }
        public bool DoAccessibility { get; set; }
        public bool DoAmpAnalysis { get; set; }
        public bool DoAudioAnalysis { get; set; }
        public bool DoChromeUxReportAnalysis { get; set; }
        public bool DoCodeCoverageAnalysis { get; set; }
        public bool DoContentExtraction { get; set; }
        public bool DoContentSearch { get; set; }
        public bool DoCrawlDisallowedUrls { get; set; }
        public bool DoCrawlNoindexedUrls { get; set; }
        public bool DoCssAnalysis { get; set; }
        public bool DoCssCoverageAnalysis { get; set; }
        public bool DoDesktopScreenShot { get; set; }
        public bool DoDuplicateContent { get; set; }
        public bool DoExternalUrls { get; set; }
        public bool DoFollowExternalNofollowUrls { get; set; }
        public bool DoFollowInternalNofollowUrls { get; set; }
        public bool DoFontAnalysis { get; set; }
        public bool DoFrontend { get; set; }
        public bool DoGoogleAnalytics { get; set; }
        public bool DoGoogleSearchConsole { get; set; }
        public bool DoIframeAnalysis { get; set; }
        public bool DoImageAnalysis { get; set; }
        public bool DoInternationalAnalysis { get; set; }
        public bool DoJavaScriptAnalysis { get; set; }
        public bool DoJavaScriptCoverageAnalysis { get; set; }
        public bool DoKeywordsAnalysis { get; set; }
        public bool DoLinkAnalysis { get; set; }
        public bool DoMissingChromeGoogleBotFeatureAudit { get; set; }
        public bool DoMobileAnalysis { get; set; }
        public bool DoMobileScreenShot { get; set; }
        public bool DoNearDuplicateContent { get; set; }
        public bool DoNearDuplicateContentNotSelected { get; set; }
        public bool DontCrawlAlternateUrls { get; set; }
        public bool DontCrawlCanonicalUrls { get; set; }
        public bool DontCrawlPaginationUrls { get; set; }
        public bool DoPluginsAnalysis { get; set; }
        public bool DoReadability { get; set; }
        public bool DoResourceAnalysis { get; set; }
        public bool DoSampleCrawl { get; set; }
        public bool DoSaveDisallowedUrls { get; set; }
        public bool DoSaveHtml { get; set; }
        public bool DoSchema { get; set; }
        public bool DoScreenShots { get; set; }
        public bool DoSecurity { get; set; }
        public bool DoSeoAudit { get; set; }
        public bool DoSitemapAnalysis { get; set; }
        public bool DoSpeedIndex { get; set; }
        public bool DoSubDomainUrls { get; set; }
        public bool DoTechnologies { get; set; }
        public bool DoUrlInspection { get; set; }
        public bool DoVideoAnalysis { get; set; }
        public bool EnableHttpAuthentication { get; set; }
        public bool EnableServiceWorkers { get; set; }
        public bool EnableShadowDom { get; set; }
        public bool EntireSiteIsAmp { get; set; }
        public bool ExportAllReports { get; set; }
        public bool HasFormsAuthenticationCookies { get; set; }
        public bool IgnoreNoindex { get; set; }
        public bool IsFormsAuthentication { get; set; }
        public bool IsMobile { get; set; }
        public bool KeepJavaScriptQueryStringParams { get; set; }
        public bool KeepStyleSheetQueryStringParams { get; set; }
        public bool LimitUrlsPerSecond { get; set; }
        public bool RequiresCookies { get; set; }
        public bool RespectRobotsDirectives { get; set; }
        public bool RewriteLowerCaseUris { get; set; }
        public bool RewriteRemoveAllParameters { get; set; }
        public bool RewriteStagingCanonicalUrls { get; set; }
        public bool SaveAuditProjectPostAudit { get; set; }
        public bool SaveExportsPostAudit { get; set; }
        public bool SaveHtmlUncompressed { get; set; }
        public bool SendFinishedEmail { get; set; }
        public bool SkipExports { get; set; }
        public bool SpellChecker { get; set; }
        public bool SpellCheckerAuto { get; set; }
        public bool StagingSite { get; set; }
        public bool TreatSubdomainsAsInternal { get; set; }
        /// <summary>
        /// These nullable flags separate "not supplied" (null) from an explicit false, so readers
        /// must handle null rather than treat it as false.
        /// </summary>
        public bool? BlockHubspotPlatform { get; set; }
        public bool? BlockThirdPartyTrackingScripts { get; set; }
        public bool? NotFirstLoad { get; set; }
        public bool? ParseTables { get; set; }

        /// <summary>
        /// With no value supplied, this is the enum's zero member, which becomes the crawler type
        /// by default.
        /// </summary>
        public CrawlerType CrawlerType { get; set; }

        /// <summary>
        /// Non-nullable, so an absent date reads as DateTime.MinValue; nothing checks that
        /// GoogleFromDate comes before GoogleToDate.
        /// </summary>
        public DateTime GoogleFromDate { get; set; }
        public DateTime GoogleToDate { get; set; }
        public DateTime? FormsAuthenticationLastUsed { get; set; }

        public GoogleAnalyticsSettings? GoogleAnalyticsSettings { get; set; }
        public GoogleSearchConsoleSettings? GoogleSearchConsoleSettings { get; set; }
        public GoogleSheetsSettings? GoogleSheetsSettings { get; set; }
        /// <summary>
        /// With System.Text.Json the initializer runs in the constructor, so a request that omits
        /// these fields keeps 100000 and an explicit 0 replaces it.
        /// </summary>
        public int GoogleAnalyticsUrlLimit { get; set; } = 100000;
        public int GoogleSearchConsoleUrlLimit { get; set; } = 100000;
        /// <summary>
        /// Builds a new set on every read; nothing is cached, so items added to the returned set
        /// are lost. If the IsNotNullOrEmpty extension reports IgnoredHints as null or empty, the
        /// result is an empty set. Otherwise the text is split on '\n' and each piece trimmed,
        /// which also strips the '\r' left by "\r\n" endings. Example: "a1\r\n b2 \n\na1" gives the
        /// pieces "a1", "b2", "" and "a1", so the set is {"a1", "b2", ""}: duplicates collapse and
        /// a blank line adds an empty id. Matching uses the default case-sensitive comparer.
        /// </summary>
        public HashSet<string> IgnoredHintIds => !IgnoredHints.IsNotNullOrEmpty() ? new HashSet<string>() : new(IgnoredHints.Split('\n').Select(s => s.Trim()));

        public HttpAuthType HttpAuthType { get; set; }
        public int GoogleDays { get; set; }
        /// <summary>
        /// Length thresholds default to 0, and nothing checks that a "TooShort" value is below its
        /// "TooLong" counterpart.
        /// </summary>
        public int Header1TooLong { get; set; }
        public int Header1TooShort { get; set; }
        /// <summary>
        /// Timeouts, retry counts, delays and limits are raw ints with no range checks here, so
        /// zero or negative values pass through unchanged.
        /// </summary>
        public int HttpResponseTimeout { get; set; }
        public int JavaScriptRenderingTimeout { get; set; }
        public int MaximumCrawlDepth { get; set; }
        public int MaximumNumberThreads { get; set; }
        public int MaximumNumberUrlsPerSecond { get; set; }
        public int MaximumPageSizeInBytes { get; set; }
        public int MaximumPagesToCrawl { get; set; }
        public int MaximumRetryCount { get; set; }
        public int MaximumThreads { get; set; }
        public int MetaDescriptionTooLong { get; set; }
        public int MetaDescriptionTooShort { get; set; }
        public int MinimumRetryDelayInMilliseconds { get; set; }
        public int ProxyPort { get; set; }
        public int RedirectsToFollow { get; set; }
        /// <summary>
        /// These two limits apply only to sample crawls; they are separate from MaximumCrawlDepth
        /// and MaximumPagesToCrawl.
        /// </summary>
        public int SampleCrawlMaximumCrawlDepth { get; set; }
        public int SampleCrawlMaximumPagesPerDepth { get; set; }
        public int TitleTooLong { get; set; }
        public int TitleTooShort { get; set; }

        /// <summary>
        /// Every list is nullable and has no initializer, so an omitted list is null, not empty;
        /// consumers must tell the two apart before enumerating.
        /// </summary>
        public List<AcceptLanguage>? AcceptLanguages { get; set; }
        public List<ContentExtractionItem>? ContentExtractionItems { get; set; }
        public List<ContentScraperSettings>? ContentExtractionSettings { get; set; }
        public List<ContentSearchItem>? ContentSearchItems { get; set; }
        /// <summary>
        /// A separate list from ContentSearchItems with the same element type; nothing here keeps
        /// the two in step.
        /// </summary>
        public List<ContentSearchItem>? DisplayContentSearchItems { get; set; }
        public List<CustomHeader>? CustomHeaders { get; set; }
        public List<UrlPathLimit>? UrlPathLimits { get; set; }
        public List<UrlSourceFile>? UrlListFiles { get; set; }
        public List<UrlSourceFile>? XmlSitemapFiles { get; set; }

        /// <summary>
        /// Starts as a fresh instance so an omitted budget is never null, though an explicit JSON
        /// null can still set it to null.
        /// </summary>
        public PerformanceBudget PerformanceBudget { get; set; } = new PerformanceBudget();

        /// <summary>
        /// Defaults to 0 when the request carries no log id.
        /// </summary>
        public long WebsiteAuditLogId { get; set; }
        public NetworkSpeed NetworkSpeed { get; set; }
        public WebsiteAuditType AuditType { get; set; }

        /// <summary>
        /// Text settings are stored as given; apart from IgnoredHints, none is split or parsed in
        /// this class.
        /// </summary>
        public string? AcceptLanguage { get; set; }
        public string? AlertEmailAddress { get; set; }
        public string? AsideDomCssSelector { get; set; }
        public string? BotUserAgentString { get; set; }
        public string? BrandKeywordList { get; set; }
        public string? BreadcrumbsDomCssSelector { get; set; }
        public string? CdnHosts { get; set; }
        public string? ContentAreaDomCssSelector { get; set; }
        public string? CustomBotUserAgent { get; set; }
        public string? CustomUserAgent { get; set; }
        public string? ExcludedGoogleParameters { get; set; }
        public string? ExcludedUrlList { get; set; }
        public string? ExcludedExternalUrlList { get; set; }
        public string? FooterDomCssSelector { get; set; }
        public string? HeaderDomCssSelector { get; set; }
        public string? HttpPassword { get; set; }
        public string? HttpUsername { get; set; }
        /// <summary>
        /// Source text for IgnoredHintIds, with one hint id per line.
        /// </summary>
        public string? IgnoredHints { get; set; }
        public string? IncludedParameters { get; set; }
        public string? IncludeUrlList { get; set; }
        public string? InternalSubdomains { get; set; }
        public string? NavigationDomCssSelector { get; set; }
        public string? PostAuditSaveExportLocation { get; set; }
        public string? PostAuditSaveProjectLocation { get; set; }
        public string? ProxyHost { get; set; }
        public string? ProxyPassword { get; set; }
        public string? ProxyUsername { get; set; }
        public string? RewriteParametersToRemove { get; set; }
        public string? SelectedPostAuditSaveExportLocation { get; set; }
        public string? SelectedPostAuditSaveProjectLocation { get; set; }
        public string? SpellCheckerLanguageCode { get; set; }
        public string? Tld { get; set; }
        /// <summary>
        /// Unlike IgnoredHints, this text has no derived set here and is kept only in raw form.
        /// </summary>
        public string? UnIgnoredHints { get; set; }
        public string? Url { get; set; }
        public string? UserAgentString { get; set; }
        public string? VirtualRobotsTxt { get; set; }
        public string? XmlSitemapList { get; set; }
        /// <summary>
        /// An omitted value takes the enum's zero member.
        /// </summary>
        public WaitUntilChromeNavigation WaitUntilNavigation { get; set; }

        /// <summary>
        /// Defaults to 10 when the request omits it; an explicit value, including 0, replaces it.
        /// </summary>
        public int WebVitalsSample { get; set; } = 10;

        /// <summary>
        /// The initializer applies only when the field is absent; because the property is nullable,
        /// an explicit null in the request clears it.
        /// </summary>
        public string? MobileDeviceName { get; set; } = "Moto G4";
    }
}
