/*
 * Holds every option for one website audit crawl as a flat, mutable property bag that
 * System.Text.Json fills and audit code then reads. Nearly all members are auto-properties with no
 * logic. A member the incoming data leaves out keeps its C# default (false, 0, null,
 * DateTime.MinValue or the enum's zero value) or its initializer. A few members have initializers:
 * the two Google URL limits, the Web Vitals sample count, the performance budget and the mobile
 * device name. The one computed member, IgnoredHintIds, turns the newline-separated IgnoredHints
 * text into a set on every read. Nothing here checks ranges or ties related settings together.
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
    /// Has no constructor and no validation, so a new instance is usable at once. Every value comes
    /// from property setters or initializers, and consumers get whatever the request supplied,
    /// including nulls for reference-typed members.
    /// </summary>
    public class WebsiteAuditCrawlSettings
    {
        /// <summary>
        /// Nullable and left null unless supplied, so readers must handle a missing accessibility
        /// settings object before dereferencing it.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public AxeSettings? AxeSettings { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool AuditNoindexedUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool AutoSelectScreenShot { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool CheckConsoleMessages { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool CrawlerTypeChangedToChrome { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool CrawlGoogleAnalytics { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool CrawlGoogleSearchConsole { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool CrawlImageSrcsets { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool CrawlPagesOutsideOfDirectory { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool CrawlParameters { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool CrawlSitemaps { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool CrawlUrlList { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool CrawlWebsite { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoAccessibility { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoAmpAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoAudioAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoChromeUxReportAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoCodeCoverageAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoContentExtraction { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoContentSearch { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoCrawlDisallowedUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoCrawlNoindexedUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoCssAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoCssCoverageAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoDesktopScreenShot { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoDuplicateContent { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoExternalUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoFollowExternalNofollowUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoFollowInternalNofollowUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoFontAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoFrontend { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoGoogleAnalytics { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoGoogleSearchConsole { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoIframeAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoImageAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoInternationalAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoJavaScriptAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoJavaScriptCoverageAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoKeywordsAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoLinkAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoMissingChromeGoogleBotFeatureAudit { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoMobileAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoMobileScreenShot { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoNearDuplicateContent { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoNearDuplicateContentNotSelected { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DontCrawlAlternateUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DontCrawlCanonicalUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DontCrawlPaginationUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoPluginsAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoReadability { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoResourceAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoSampleCrawl { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoSaveDisallowedUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoSaveHtml { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoSchema { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoScreenShots { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoSecurity { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoSeoAudit { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoSitemapAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoSpeedIndex { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoSubDomainUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoTechnologies { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoUrlInspection { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool DoVideoAnalysis { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool EnableHttpAuthentication { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool EnableServiceWorkers { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool EnableShadowDom { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool EntireSiteIsAmp { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool ExportAllReports { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool HasFormsAuthenticationCookies { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool IgnoreNoindex { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool IsFormsAuthentication { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool IsMobile { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool KeepJavaScriptQueryStringParams { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool KeepStyleSheetQueryStringParams { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool LimitUrlsPerSecond { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool RequiresCookies { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool RespectRobotsDirectives { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool RewriteLowerCaseUris { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool RewriteRemoveAllParameters { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool RewriteStagingCanonicalUrls { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool SaveAuditProjectPostAudit { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool SaveExportsPostAudit { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool SaveHtmlUncompressed { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool SendFinishedEmail { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool SkipExports { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool SpellChecker { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool SpellCheckerAuto { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool StagingSite { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool TreatSubdomainsAsInternal { get; set; }
        /// <summary>
        /// These four flags are bool? rather than bool, so each can be true, false or null. Null is
        /// their value when nothing sets them, which lets a reader tell "not given" apart from an
        /// explicit false.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public bool? BlockHubspotPlatform { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool? BlockThirdPartyTrackingScripts { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool? NotFirstLoad { get; set; }
        [JsonPropertyName("axe_settings")]
        public bool? ParseTables { get; set; }

        /// <summary>
        /// An enum with no initializer, so an instance that never gets a value holds the enum's
        /// zero member, whichever that is.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public CrawlerType CrawlerType { get; set; }

        /// <summary>
        /// GoogleFromDate and GoogleToDate are non-nullable and start at DateTime.MinValue. Nothing
        /// here orders them or relates them to GoogleDays, so a reversed or unset range reaches the
        /// consumer unchanged.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public DateTime GoogleFromDate { get; set; }
        [JsonPropertyName("axe_settings")]
        public DateTime GoogleToDate { get; set; }
        /// <summary>
        /// Nullable, so null is available to mean no recorded use, unlike the two Google dates that
        /// can never be null.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public DateTime? FormsAuthenticationLastUsed { get; set; }

        /// <summary>
        /// The three Google settings objects are independent of the CrawlGoogle… and DoGoogle…
        /// flags. A flag can be true while its settings object is null, so callers must check both.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public GoogleAnalyticsSettings? GoogleAnalyticsSettings { get; set; }
        [JsonPropertyName("axe_settings")]
        public GoogleSearchConsoleSettings? GoogleSearchConsoleSettings { get; set; }
        [JsonPropertyName("axe_settings")]
        public GoogleSheetsSettings? GoogleSheetsSettings { get; set; }
        /// <summary>
        /// Starts at 100000 rather than 0, so a payload that omits the limit still allows up to
        /// 100000 URLs from this source. The same default applies to GoogleSearchConsoleUrlLimit
        /// below.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public int GoogleAnalyticsUrlLimit { get; set; } = 100000;
        [JsonPropertyName("axe_settings")]
        public int GoogleSearchConsoleUrlLimit { get; set; } = 100000;
        /// <summary>
        /// Recomputed on every read and always returns a new HashSet, so adding to or removing from
        /// the result never changes IgnoredHints. If IgnoredHints.IsNotNullOrEmpty() is false, the
        /// result is an empty set. Otherwise the text is split on '\n', each piece is trimmed, and
        /// duplicates collapse in the set. For example, "a\r\n b \na" splits into "a\r", " b ",
        /// "a", which trimming reduces to {"a", "b"}. A trailing newline leaves an empty string in
        /// the set.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public HashSet<string> IgnoredHintIds => !IgnoredHints.IsNotNullOrEmpty() ? new HashSet<string>() : new(IgnoredHints.Split('\n').Select(s => s.Trim()));

        /// <summary>
        /// Read together with EnableHttpAuthentication, HttpUsername and HttpPassword. This class
        /// does not require the credentials to be present when the flag is set.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public HttpAuthType HttpAuthType { get; set; }
        /// <summary>
        /// A plain day count. It defaults to 0 and is not kept in step with GoogleFromDate or
        /// GoogleToDate here.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public int GoogleDays { get; set; }
        /// <summary>
        /// Header1TooLong and Header1TooShort are separate thresholds, like the title and meta
        /// description pairs below. No check here keeps the short limit below the long one, and all
        /// of them are 0 unless supplied.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public int Header1TooLong { get; set; }
        [JsonPropertyName("axe_settings")]
        public int Header1TooShort { get; set; }
        /// <summary>
        /// The timeouts, thread counts, rate, page-size and retry settings are plain ints that
        /// default to 0. Any meaning of 0, or of a negative value, is decided by the code that
        /// reads them.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public int HttpResponseTimeout { get; set; }
        [JsonPropertyName("axe_settings")]
        public int JavaScriptRenderingTimeout { get; set; }
        [JsonPropertyName("axe_settings")]
        public int MaximumCrawlDepth { get; set; }
        [JsonPropertyName("axe_settings")]
        public int MaximumNumberThreads { get; set; }
        [JsonPropertyName("axe_settings")]
        public int MaximumNumberUrlsPerSecond { get; set; }
        [JsonPropertyName("axe_settings")]
        public int MaximumPageSizeInBytes { get; set; }
        [JsonPropertyName("axe_settings")]
        public int MaximumPagesToCrawl { get; set; }
        [JsonPropertyName("axe_settings")]
        public int MaximumRetryCount { get; set; }
        [JsonPropertyName("axe_settings")]
        public int MaximumThreads { get; set; }
        [JsonPropertyName("axe_settings")]
        public int MetaDescriptionTooLong { get; set; }
        [JsonPropertyName("axe_settings")]
        public int MetaDescriptionTooShort { get; set; }
        [JsonPropertyName("axe_settings")]
        public int MinimumRetryDelayInMilliseconds { get; set; }
        /// <summary>
        /// Read with ProxyHost, ProxyUsername and ProxyPassword. The port is 0 unless supplied, and
        /// nothing here range-checks it against the valid TCP port span.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public int ProxyPort { get; set; }
        [JsonPropertyName("axe_settings")]
        public int RedirectsToFollow { get; set; }
        /// <summary>
        /// Used alongside DoSampleCrawl. Both sample limits default to 0 and are independent of
        /// MaximumCrawlDepth and MaximumPagesToCrawl.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public int SampleCrawlMaximumCrawlDepth { get; set; }
        [JsonPropertyName("axe_settings")]
        public int SampleCrawlMaximumPagesPerDepth { get; set; }
        [JsonPropertyName("axe_settings")]
        public int TitleTooLong { get; set; }
        [JsonPropertyName("axe_settings")]
        public int TitleTooShort { get; set; }

        /// <summary>
        /// A list of language entries, separate from the single AcceptLanguage string below. The
        /// two are not reconciled in this class.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public List<AcceptLanguage>? AcceptLanguages { get; set; }
        /// <summary>
        /// ContentExtractionItems and ContentExtractionSettings are separate lists of different
        /// element types. Either may be null or empty regardless of DoContentExtraction.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public List<ContentExtractionItem>? ContentExtractionItems { get; set; }
        [JsonPropertyName("axe_settings")]
        public List<ContentScraperSettings>? ContentExtractionSettings { get; set; }
        [JsonPropertyName("axe_settings")]
        public List<ContentSearchItem>? ContentSearchItems { get; set; }
        /// <summary>
        /// A second list of the same element type as ContentSearchItems. The two are stored
        /// independently, and nothing here copies or syncs one into the other.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public List<ContentSearchItem>? DisplayContentSearchItems { get; set; }
        [JsonPropertyName("axe_settings")]
        public List<CustomHeader>? CustomHeaders { get; set; }
        [JsonPropertyName("axe_settings")]
        public List<UrlPathLimit>? UrlPathLimits { get; set; }
        /// <summary>
        /// UrlListFiles and XmlSitemapFiles share the UrlSourceFile type but are separate lists,
        /// and both are null unless supplied.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public List<UrlSourceFile>? UrlListFiles { get; set; }
        [JsonPropertyName("axe_settings")]
        public List<UrlSourceFile>? XmlSitemapFiles { get; set; }

        /// <summary>
        /// Initialized to a fresh PerformanceBudget, so it is non-null on a new instance unless a
        /// setter later assigns null.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public PerformanceBudget PerformanceBudget { get; set; } = new PerformanceBudget();

        /// <summary>
        /// A 64-bit id carried with the settings and 0 when not supplied. Nothing in this class
        /// reads it.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public long WebsiteAuditLogId { get; set; }
        [JsonPropertyName("axe_settings")]
        public NetworkSpeed NetworkSpeed { get; set; }
        /// <summary>
        /// An enum with no initializer, so an unset audit type is the enum's zero member.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public WebsiteAuditType AuditType { get; set; }

        /// <summary>
        /// The string settings below are stored as raw text. Apart from IgnoredHints, none of them
        /// is split or parsed here, so list-like values keep whatever separators the sender used.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public string? AcceptLanguage { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? AlertEmailAddress { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? AsideDomCssSelector { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? BotUserAgentString { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? BrandKeywordList { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? BreadcrumbsDomCssSelector { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? CdnHosts { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? ContentAreaDomCssSelector { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? CustomBotUserAgent { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? CustomUserAgent { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? ExcludedGoogleParameters { get; set; }
        /// <summary>
        /// Kept as one string with no splitting in this class. Splitting, if any, happens wherever
        /// ExcludedUrlList is consumed.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public string? ExcludedUrlList { get; set; }
        /// <summary>
        /// Unlike its neighbours, it carries no JsonPropertyName attribute, so its JSON name comes
        /// from the serializer's naming policy applied to the property name.
        /// </summary>
        public string? ExcludedExternalUrlList { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? FooterDomCssSelector { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? HeaderDomCssSelector { get; set; }
        /// <summary>
        /// HttpPassword and HttpUsername are plain nullable strings, and serialization emits them
        /// like any other property.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public string? HttpPassword { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? HttpUsername { get; set; }
        /// <summary>
        /// Newline-separated hint ids. IgnoredHintIds above derives its set from this value on
        /// every read, so changing it changes the next read of that set.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public string? IgnoredHints { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? IncludedParameters { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? IncludeUrlList { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? InternalSubdomains { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? NavigationDomCssSelector { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? PostAuditSaveExportLocation { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? PostAuditSaveProjectLocation { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? ProxyHost { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? ProxyPassword { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? ProxyUsername { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? RewriteParametersToRemove { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? SelectedPostAuditSaveExportLocation { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? SelectedPostAuditSaveProjectLocation { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? SpellCheckerLanguageCode { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? Tld { get; set; }
        /// <summary>
        /// Kept as raw text only. Unlike IgnoredHints, this class derives no set from it.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public string? UnIgnoredHints { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? Url { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? UserAgentString { get; set; }
        /// <summary>
        /// Raw robots.txt text supplied with the request. It is not parsed here, and it is
        /// independent of RespectRobotsDirectives.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public string? VirtualRobotsTxt { get; set; }
        [JsonPropertyName("axe_settings")]
        public string? XmlSitemapList { get; set; }
        /// <summary>
        /// An enum with no initializer, so an unset value is the enum's zero member.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public WaitUntilChromeNavigation WaitUntilNavigation { get; set; }

        /// <summary>
        /// Defaults to 10 rather than 0, so a payload without this member still asks for ten Web
        /// Vitals samples.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public int WebVitalsSample { get; set; } = 10;

        /// <summary>
        /// Defaults to a preset device name string, so a mobile run has a device name even when
        /// none is sent. An explicit null from the data replaces it, because the property is
        /// nullable.
        /// </summary>
        [JsonPropertyName("axe_settings")]
        public string? MobileDeviceName { get; set; } = "Moto G4";
    }
}
