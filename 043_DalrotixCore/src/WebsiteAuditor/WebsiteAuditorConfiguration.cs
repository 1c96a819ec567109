/*
 * Holds every setting for one website audit and serves them through three configuration
 * interfaces. The constructor fills in defaults, and callers then set Url and any options. Init or
 * Init(url) must then run to derive the values the rest of the code reads. Init builds the Chrome
 * blocked-URL patterns from the analysis and blocking flags, parses Url into Uri, and derives
 * RootDomainUrl from the host and Tld. It also rewrites InternalSubdomainsList into full host
 * names under the site's domain. Because Init reads flags such as ResourceAnalysis and
 * BlockHubspot, those flags must be set before it runs.
 */
using Dalrotix.Common.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Configuration.Crawler;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;
using Dalrotix.Core.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor
{
    /// <summary>
    /// One instance can be handed to any component that takes the audit, hyperlink-parser or
    /// web-requester configuration interface.
    /// </summary>
    internal class WebsiteAuditorConfiguration : IWebsiteAuditorConfiguration, IHyperLinkParserConfiguration, IWebRequesterConfig
    {
        /// <summary>
        /// Sets defaults only. Uri, RootDomainUrl, ChromeSettings.BlockedUrls and the cleaned
        /// subdomain list stay unset until Init runs.
        /// </summary>
        public WebsiteAuditorConfiguration()
        {
            this.GoogleAnalyticsSettings = new GoogleAnalyticsSettings();
            this.GoogleSearchConsoleSettings = new GoogleSearchConsoleSettings();
            this.AcceptLanguages = new List<AcceptLanguage>();
            this.CustomHeaders = new List<CustomHeader>();
            this.ContentExtractionItems = new List<ContentExtractionItem>();
            this.ContentSearchItems = new List<ContentSearchItem>();
            this.ChromeSettings = new ChromeSettings();
            this.PerformanceBudget = new PerformanceBudget();

            // Defaults: link, readability and duplicate-content analysis on. External and
            // subdomain URLs are collected and parameterised URLs are crawled. Robots-disallowed
            // URLs are saved but not crawled, noindexed URLs are crawled, and nofollow links are
            // not followed.
            this.SaveDisallowedUrls = true;
            this.LinkAnalysis = true;
            this.ExternalUrls = true;
            this.SubDomainUrls = true;
            this.DoReadability = true;
            this.DoDuplicateContent = true;
            this.ShouldCrawlParameters = true;
            this.CrawlDisallowedUrls = false;
            this.CrawlNoindexedUrls = true;
            this.FollowInternalNofollowLinks = false;
            this.FollowExternalNofollowLinks = false;
            this.AcceptLanguage = "en-US";
            // string.Intern returns the pooled instance of the literal, so all configurations
            // share one string object for each agent string.
            this.UserAgentString = string.Intern("Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/77.0.3835.0 Safari/537.36 (compatible; Dalrotix/1.1; +https://www.crawler.example)");
            this.RobotsDotTextUserAgentString = string.Intern("dalrotix");
            this.MaxLinksToProcess = 1000;
            this.MaxPagesToCrawl = 500000;
            this.DownloadableContentTypes = "html,css,js";
            this.MaxRobotsDotTextCrawlDelayInSeconds = 5;
            this.MaxRetryCount = 0;
            this.MinRetryDelayInMilliseconds = 10000;
            this.MaxPageSizeInBytes = 4096000;
            this.IsHttpRequestAutoRedirectsEnabled = true;
            this.MaxCrawlDepth = 1000;
            this.HttpServicePointConnectionLimit = 200;
            this.HttpRequestTimeoutInSeconds = 20;
            this.ExcludedUrls = string.Empty;
            this.IncludeUrls = string.Empty;
            this.IsHttpRequestAutoRedirectsEnabled = false;
            this.HttpRequestMaxAutoRedirects = 5;
            this.IsHttpRequestAutomaticDecompressionEnabled = true;
            this.IgnoreRobotsDotTextIfRootDisallowed = true;
            this.IsHttpAuthenticationEnabled = false;
            this.IsFormsAuthenticationEnabled = false;
            this.IncludeUrls = string.Empty;
            this.ExcludedUrls = string.Empty;
            this.RespectRobotsDirectives = true;
            this.EnableCookies = false;
            this.ShouldCrawlPagesOutsideOfDirectory = true;
            this.SampleCrawlMaximumCrawlDepth = 5;
            this.SampleCrawlMaximumPagesPerDepth = 50;
            // With ResourceAnalysis off by default, InitBlockedUrls blocks images, media, fonts
            // and usually CSS in Chrome.
            this.ResourceAnalysis = false;
            this.PerformanceAnalysis = false;
            this.CrawlAmpUrls = false;
            this.InternationalAnalysis = false;
            this.CrawlerType = CrawlerType.Console;
        }

        public long WebsiteAuditLogId { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// Set from Url by Init. It stays null before that unless assigned directly.
        /// </summary>
        public Uri Uri { get; set; }

        /// <summary>
        /// Derived by Init only when Tld is non-empty; otherwise it keeps whatever was assigned.
        /// </summary>
        public string RootDomainUrl { get; set; }

        public string Tld { get; set; }

        public CrawlerType CrawlerType { get; set; }

        public WebsiteAuditType AuditType { get; set; }

        public string VirtualRobotsTxt { get; set; }

        public bool IsStagingSite { get; set; }

        public bool DoSampleCrawl { get; set; }

        public bool JavaScriptRendering { get; set; }

        public bool PerformanceAnalysis { get; set; }

        public int SampleCrawlMaximumCrawlDepth { get; set; }

        public int SampleCrawlMaximumPagesPerDepth { get; set; }

        public bool LimitUrlsPerSecond { get; set; }

        public int MaxConcurrentThreadCount { get; set; }

        public int MaxUrlsPerSecondCount { get; set; }

        public int MaxPagesToCrawl { get; set; }

        public int MaxPagesToCrawlPerDomain { get; set; }

        public int MaxPageSizeInBytes { get; set; }

        public int MaxRobotsDotTextCrawlDelayInSeconds { get; set; }

        public string UserAgentString { get; set; }

        public int CrawlTimeoutSeconds { get; set; }

        public bool InternationalAnalysis { get; set; }

        public bool DontCrawlCanonicalUrls { get; set; }

        public bool DontCrawlPaginationUrls { get; set; }

        public bool IgnoreNoindex { get; set; }

        public bool RewriteStagingCanonicalUrls { get; set; }

        public bool DontCrawlAlternateUrls { get; set; }

        public string DownloadableContentTypes { get; set; }

        public int HttpServicePointConnectionLimit { get; set; }

        public int HttpRequestTimeoutInSeconds { get; set; }

        public int HttpRequestMaxAutoRedirects { get; set; }

        public bool IsHttpRequestAutoRedirectsEnabled { get; set; }

        public bool IsHttpRequestAutomaticDecompressionEnabled { get; set; }

        public string ProxyHost { get; set; }

        public int ProxyPort { get; set; }

        public string ProxyUsername { get; set; }

        public string ProxyPassword { get; set; }

        public bool EnableCookies { get; set; }

        public int MaxLinksToProcess { get; set; }

        public int MaxCrawlDepth { get; set; }

        public int MaxRetryCount { get; set; }

        public int MinRetryDelayInMilliseconds { get; set; }

        public string HttpUsername { get; set; }

        public string HttpPassword { get; set; }

        public HttpAuthType HttpAuthType { get; set; }

        public bool IsHttpAuthenticationEnabled { get; set; }

        public bool IsFormsAuthenticationEnabled { get; set; }

        public bool ShouldCrawlPagesOutsideOfDirectory { get; set; }

        public bool ResourceAnalysis { get; set; }

        public bool CheckingUrlData { get; set; }

        public string ExcludedUrls { get; set; }

        public string IncludeUrls { get; set; }

        public bool ShouldCrawlParameters { get; set; }

        public string IncludedParameters { get; set; }

        public bool AcceptsHeadRequests { get; set; }

        public bool CrawlAmpUrls { get; set; }

        public bool ShouldCrawlXmlSitemaps { get; set; }

        public string XmlSitemaps { get; set; }

        public bool RespectRobotsDirectives { get; set; }

        public bool IgnoreRobotsDotTextIfRootDisallowed { get; set; }

        public string RobotsDotTextUserAgentString { get; set; }

        public int MinCrawlDelayPerDomainMilliSeconds { get; set; }

        public bool SaveDisallowedUrls { get; set; }

        public bool LinkAnalysis { get; set; }

        public bool ExternalUrls { get; set; }

        public bool SubDomainUrls { get; set; }

        public ContentExtractionOption ContentExtractionOption { get; set; }

        public string ContentAreaDomSelector { get; set; }

        public string MajesticAccessToken { get; set; }

        public bool SaveHtml { get; set; }

        public bool CrawlDisallowedUrls { get; set; }

        public bool CrawlNoindexedUrls { get; set; }

        public bool FollowInternalNofollowLinks { get; set; }

        public bool FollowExternalNofollowLinks { get; set; }

        public bool ShouldCrawlSrcsets { get; set; }

        public string AcceptLanguage { get; set; }

        public int GoogleDays { get; set; }

        public GoogleAnalyticsSettings GoogleAnalyticsSettings { get; set; }

        public GoogleSearchConsoleSettings GoogleSearchConsoleSettings { get; set; }

        public List<AcceptLanguage> AcceptLanguages { get; set; }

        public List<CustomHeader> CustomHeaders { get; set; }

        public bool BlockThirdPartyTrackingScripts { get; set; }

        public bool BlockHubspot { get; set; }

        public bool RemoveAllParameters { get; set; }

        public bool LowerCaseUris { get; set; }

        public string ParametersToRemove { get; set; }

        public List<ContentExtractionItem> ContentExtractionItems { get; set; }

        public List<ContentSearchItem> ContentSearchItems { get; set; }

        public bool DoContentExtraction { get; set; }

        public bool DoContentSearch { get; set; }

        public ChromeSettings ChromeSettings { get; set; }

        public PerformanceBudget PerformanceBudget { get; set; }

        /// <summary>
        /// Property initializers run before the constructor body, so every instance starts with 10
        /// samples and the SEO audit on.
        /// </summary>
        public int WebVitalsSample { get; set; } = 10;
        public bool DoSeoAudit { get; set; } = true;

        public string BrandKeywords { get; set; }

        public bool DoKeywords { get; set; }

        public bool DoChromeUxReport { get; set; }

        public bool DoFrontEndAudit { get; set; }

        public bool DoMobileAudit { get; set; }

        public bool DoTechnologiesAudit { get; set; }
        public bool DoCodeCoverageAudit { get; set; }

        public bool DoCssCoverageAudit { get; set; }

        public bool DoJavaScriptCoverageAudit { get; set; }

        public bool DoGoogleAnalyticsAudit { get; set; }

        public bool DoGoogleSearchConsoleAudit { get; set; }

        public bool DoImageAnalysis { get; set; }

        public bool DoCssAnalysis { get; set; }

        public bool DoJavaScriptAnalysis { get; set; }

        public bool DoPluginsAnalysis { get; set; }

        public bool DoVideoAnalysis { get; set; }

        public bool DoAudioAnalysis { get; set; }

        public bool DoIframeAnalysis { get; set; }

        public bool DoFontAnalysis { get; set; }

        public int GoogleAnalyticsUrlLimit { get; set; }
        public int GoogleSearchConsoleUrlLimit { get; set; }

        public bool DoDuplicateContent { get; set; }

        public bool DoReadability { get; set; }

        public bool DoSecurityAudit { get; set; }

        public bool DoAccessibilityAudit { get; set; }

        public bool CrawlWebsite { get; set; }

        public bool CrawlSitemaps { get; set; }

        public bool CrawlUrlList { get; set; }

        public bool CrawlGoogleSearchConsole { get; set; }

        public bool CrawlGoogleAnalytics { get; set; }

        /// <summary>
        /// The constructor does not create these two lists, so they are null until assigned.
        /// </summary>
        public List<UrlSourceFile> XmlSitemapFiles { get; set; }

        public List<UrlSourceFile> UrlListFiles { get; set; }

        public string CdnHosts { get; set; }

        public bool DoParseTables { get; set; }
        public bool EntireSiteIsAmp { get; set; }

        public bool KeepJavaScriptQueryStringParams { get; set; }
        public bool KeepStyleSheetQueryStringParams { get; set; }

        public bool DoStructuredData { get; set; }
        public string IgnoredHints { get; set; }
        public string UnIgnoredHints { get; set; }

        public bool SubdomainsTreatedAsInternal { get; set; }
        public string InternalSubdomains { get; set; }
        /// <summary>
        /// Init replaces this list with cleaned host names, so the caller's raw entries are not
        /// kept.
        /// </summary>
        public List<string> InternalSubdomainsList { get; set; }
        public bool IsMobile { get; set; }

        /// <summary>
        /// Needs Url set first. Blocked URLs are built before Url is parsed and do not depend on
        /// it. An invalid Url fails in UriUtilities.Create after the blocked URLs are already
        /// filled.
        /// </summary>
        public void Init()
        {
            this.InitBlockedUrls();
            this.Uri = UriUtilities.Create(this.Url);
            if (Dalrotix.Common.Extensions.StringExtensions.IsNotNullOrEmpty(this.Tld))
            {
                var uriSplit = (Uri.Host.EndsWith(Tld) ? Uri.Host.Substring(0, Uri.Host.Length - Tld.Length) : Uri.Host).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                this.RootDomainUrl = uriSplit.LastOrDefault() + this.Tld;
            }

            if (InternalSubdomainsList != null)
            {
                var sanitized = new List<string>();
                foreach (string sub in InternalSubdomainsList)
                {
                    string rawSubdomain = sub.Trim();
                    if (rawSubdomain.StartsWith("https://"))
                    {
                        rawSubdomain = rawSubdomain.Replace("https://", string.Empty);
                    }
                    if (rawSubdomain.StartsWith("http://"))
                    {
                        rawSubdomain = rawSubdomain.Replace("http://", string.Empty);
                    }

                    // An entry already ending with the site's host or root domain is kept as it
                    // is. Any other entry is treated as a label and suffixed, e.g. "blog" with
                    // RootDomainUrl "example.co.uk" becomes "blog.example.co.uk".
                    if (rawSubdomain.EndsWith(Uri.Host))
                    {
                        sanitized.Add(rawSubdomain);
                    }
                    else if (RootDomainUrl != null && rawSubdomain.EndsWith(RootDomainUrl))
                    {
                        sanitized.Add(rawSubdomain);
                    }
                    else
                    {
                        sanitized.Add(rawSubdomain + "." + RootDomainUrl);
                    }
                }
                InternalSubdomainsList = sanitized;
            }

        }

        public void Init(string url)
        {
            this.Url = url;
            this.Init();
        }

        /// <summary>
        /// Patterns are built only when ChromeSettings.BlockedUrls is null or empty. A non-empty
        /// list given by the caller is kept, and none of the flags below apply. An empty result is
        /// therefore rebuilt on the next Init.
        /// </summary>
        private void InitBlockedUrls()
        {
            if (this.ChromeSettings.BlockedUrls != null && this.ChromeSettings.BlockedUrls.Length > 0)
            {
                return;
            }

            var blockedUrls = new List<string>();
            // When ResourceAnalysis is on, no resource types are blocked. Each pattern has a
            // wildcard on both sides so query strings still match, e.g. "/img/a.png?v=2" hits
            // "*.png*".
            if (!this.ResourceAnalysis)
            {
                if (!this.DoAccessibilityAudit && !this.DoCssCoverageAudit)
                {
                    blockedUrls.Add("*.css*"); //We don't block CSS if it's compatible with the audit setting, accuracy is more important than performance for some audits
                }

                blockedUrls.Add("*.jpg*");
                blockedUrls.Add("*.png*");
                blockedUrls.Add("*.gif*");
                blockedUrls.Add("*.bmp*");
                blockedUrls.Add("*.svg*");
                blockedUrls.Add("*.webp*");
                blockedUrls.Add("*.mp3*");
                blockedUrls.Add("*.mp4*");
                blockedUrls.Add("*.mov*");
                blockedUrls.Add("*.woff2*");
                blockedUrls.Add("*.woff*");
                blockedUrls.Add("*.ttf*");
                blockedUrls.Add("*.eot*");
                blockedUrls.Add("*.otf*");
            }

            // Applied whether or not ResourceAnalysis is set, so these hosts can be blocked even
            // during a resource analysis.
            if (this.BlockHubspot)
            {
                blockedUrls.Add("*hscollectedforms.net*");
                blockedUrls.Add("*hsforms.com*");
                blockedUrls.Add("*hsforms.net*");
                blockedUrls.Add("*hs-scripts.com*");
                blockedUrls.Add("*hubspot.com*");
                blockedUrls.Add("*hs-analytics.com*");
            }

            // Tag-manager, analytics and chat-widget hosts. Like the block above, these are added
            // regardless of ResourceAnalysis.
            if (this.BlockThirdPartyTrackingScripts)
            {
                blockedUrls.Add("*adobedtm.com*");
                blockedUrls.Add("*adobetag.com*");
                blockedUrls.Add("*ensighten.com*");
                blockedUrls.Add("*tags.tiqcdn.com*");
                blockedUrls.Add("*bstatic.com*");
                blockedUrls.Add("*cdn.segment.com*");
                blockedUrls.Add("*googletagmanager.com*");
                blockedUrls.Add("*google-analytics.com*");
                blockedUrls.Add("*widget.intercom.io*"); //Chat
                blockedUrls.Add("*js.driftt.com*"); //Chat
                blockedUrls.Add("*s.acquire.io*"); //Chat
                blockedUrls.Add("*embed.tawk.to*"); //Chat
                blockedUrls.Add("*client.relay.crisp.chat*"); //Chat
                blockedUrls.Add("*widget.helpcrunch.com*"); //Chat
                blockedUrls.Add("*js.gs-chat.com*"); //Chat
            }

            // ToArray copies the patterns, so clearing the list afterwards leaves BlockedUrls
            // intact.
            ChromeSettings.BlockedUrls = blockedUrls.ToArray();
            blockedUrls.Clear();
        }
    }
}
