/*
 * Builds a crawler configuration from user crawl settings and then limits it according to the
 * license type. One static method copies each setting onto a fresh configuration object, and some
 * flags depend on others: SEO sub-features need the SEO audit, and front-end audits switch every
 * resource analysis on. Before copying, it writes a few values back into the caller's settings
 * object, so the caller sees those changes. After copying, it applies license caps and feature
 * removals, then clamps the Google URL limits to the final page cap. Step order matters, because
 * later checks read values that earlier steps set.
 */
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Contracts;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.WebsiteAuditor.Licensing
{
    /// <summary>
    /// Stateless mapper; the configuration it returns is a new object on every call and holds no
    /// shared state between calls.
    /// </summary>
    public static class WebsiteAuditSettingsToConfiguration
    {
        /// <summary>
        /// settings is read from the first assignment onward, so callers must pass a non-null
        /// instance. licenseType is applied only after all copying, so its limits override whatever
        /// the settings asked for.
        /// </summary>
        public static IWebsiteAuditorConfiguration CreateConfiguration(WebsiteAuditCrawlSettings settings, LicenseType licenseType)
        {
            // Every property that this method leaves unassigned keeps whatever value the new
            // configuration object starts with.
            var configuration = new WebsiteAuditorConfiguration();

            configuration.Url = settings.Url;
            configuration.Tld = settings.Tld;
            configuration.DoSampleCrawl = settings.DoSampleCrawl;
            configuration.AuditType = settings.AuditType;
            // The flag copied two lines above is replaced here, so the sample-crawl flag ends up
            // true only when AuditType is Sample, whatever DoSampleCrawl held.
            configuration.DoSampleCrawl = configuration.AuditType == WebsiteAuditType.Sample;
            configuration.SaveDisallowedUrls = settings.DoSaveDisallowedUrls;
            configuration.SampleCrawlMaximumCrawlDepth = settings.SampleCrawlMaximumCrawlDepth;
            configuration.SampleCrawlMaximumPagesPerDepth = settings.SampleCrawlMaximumPagesPerDepth;
            configuration.DoSeoAudit = settings.DoSeoAudit;
            configuration.DoResponseVsRender = settings.DoResponseVsRender;

            // NewRuleSet is set on the caller's own AxeSettings before it is handed to the
            // configuration, so the caller's settings carry the change after this call.
            settings.AxeSettings.NewRuleSet = true;
            configuration.AxeSettings = settings.AxeSettings;

            // First check if we do the SEO links or not
            if (configuration.DoSeoAudit)
            {
                // Link analysis, external URLs, subdomain handling, readability and duplicate
                // checks are copied only when the SEO audit is on; otherwise they keep the
                // configuration's starting values.
                configuration.LinkAnalysis = settings.DoLinkAnalysis;
                configuration.ExternalUrls = settings.DoExternalUrls;
                configuration.SubdomainConfiguration = settings.SubdomainConfiguration;
                configuration.DoReadability = settings.DoReadability;
                configuration.DoDuplicateContent = settings.DoDuplicateContent;
                if (configuration.DoDuplicateContent)
                {
                    // Near-duplicate detection depends on duplicate detection: with
                    // DoDuplicateContent false, DoNearDuplicateContent is ignored.
                    configuration.DoSimilarContent = settings.DoNearDuplicateContent;
                }
            }

            configuration.InfiniteScroll = settings.EnableInfiniteScroll;
            configuration.InternationalAnalysis = settings.DoInternationalAnalysis;
            configuration.CrawlAmpUrls = settings.DoAmpAnalysis;
            configuration.CrawlerType = settings.CrawlerType;
            configuration.MaxUrlsPerSecondCount = settings.MaximumNumberUrlsPerSecond;
            configuration.MaxConcurrentThreadCount = settings.MaximumNumberThreads;
            configuration.LimitUrlsPerSecond = settings.LimitUrlsPerSecond;
            configuration.XmlSitemaps = settings.XmlSitemapList;
            configuration.CdnHosts = settings.CdnHosts;
            configuration.VirtualRobotsTxt = settings.VirtualRobotsTxt;
            configuration.MaxPagesToCrawl = settings.MaximumPagesToCrawl;
            configuration.MaxCrawlDepth = settings.MaximumCrawlDepth;
            configuration.ExcludedUrls = settings.ExcludedUrlList;
            configuration.ExcludedExternalUrlList = settings.ExcludedExternalUrlList;
            configuration.IncludeUrls = settings.IncludeUrlList;
            configuration.ExcludedLinkDomCssSelectors = settings.ExcludedLinkDomCssSelectors;
            configuration.SecondaryIncludeUrls = settings.SecondaryIncludeUrlList;
            configuration.ProxyPort = settings.ProxyPort;
            configuration.ProxyHost = settings.ProxyHost;
            configuration.ProxyUsername = settings.ProxyUsername;
            configuration.ProxyPassword = settings.ProxyPassword;
            configuration.LocalProxyPort = settings.LocalProxyPort;
            configuration.IsHttpAuthenticationEnabled = settings.EnableHttpAuthentication;
            configuration.HttpUsername = settings.HttpUsername;
            configuration.HttpPassword = settings.HttpPassword;
            configuration.RespectRobotsDirectives = settings.RespectRobotsDirectives;
            configuration.UserAgentString = settings.UserAgentString;
            configuration.RobotsDotTextUserAgentString = settings.BotUserAgentString;
            configuration.ShouldCrawlPagesOutsideOfDirectory = settings.CrawlPagesOutsideOfDirectory;
            configuration.EnableCookies = settings.RequiresCookies;
            configuration.MaxRetryCount = settings.MaximumRetryCount;
            configuration.MinRetryDelayInMilliseconds = settings.MinimumRetryDelayInMilliseconds;
            configuration.HttpRequestTimeoutInSeconds = settings.HttpResponseTimeout;
            configuration.HttpRequestMaxAutoRedirects = settings.RedirectsToFollow;
            configuration.FollowAllHttpRequestRedirects = settings.FollowAllRedirects;
            configuration.SaveHtml = settings.DoSaveHtml;
            // HTML saving is on if either DoSaveHtml or SaveHtmlUncompressed is true; the second
            // setting is consulted only when the first is false.
            if (!configuration.SaveHtml)
            {
                // if we cannot save it for whatever reason, try the OG way
                configuration.SaveHtml = settings.SaveHtmlUncompressed;
            }
            
            configuration.CrawlDisallowedUrls = settings.DoCrawlDisallowedUrls;
            configuration.CrawlNoindexedUrls = settings.AuditNoindexedUrls;
            configuration.DontCrawlAlternateUrls = settings.DontCrawlAlternateUrls;
            configuration.DontCrawlCanonicalUrls = settings.DontCrawlCanonicalUrls;
            configuration.DontCrawlPaginationUrls = settings.DontCrawlPaginationUrls;
            configuration.IgnoreNoindex = settings.IgnoreNoindex;
            configuration.FollowInternalNofollowLinks = settings.DoFollowInternalNofollowUrls;
            configuration.FollowExternalNofollowLinks = settings.DoFollowExternalNofollowUrls;
            configuration.GoogleDays = settings.GoogleDays;
            configuration.GoogleSearchConsoleSettings = settings.GoogleSearchConsoleSettings;
            configuration.GoogleAnalyticsSettings = settings.GoogleAnalyticsSettings;
            configuration.CustomHeaders = settings.CustomHeaders;
            configuration.AcceptLanguage = settings.AcceptLanguage;
            configuration.AcceptLanguages = settings.AcceptLanguages;
            configuration.DoKeywords = settings.DoKeywordsAnalysis;
            configuration.DoChromeUxReport = settings.DoChromeUxReportAnalysis;
            configuration.BrandKeywords = settings.BrandKeywordList;
            configuration.CrawlUrlList = settings.CrawlUrlList;
            configuration.CrawlGoogleAnalytics = settings.CrawlGoogleAnalytics;
            configuration.CrawlGoogleSearchConsole = settings.CrawlGoogleSearchConsole;
            configuration.CrawlSitemaps = settings.CrawlSitemaps;
            configuration.CrawlWebsite = settings.CrawlWebsite;
            // ParseTables is nullable; an unset value (null) means tables are parsed.
            configuration.DoParseTables = settings.ParseTables ?? true;
            configuration.DoAccessibilityAudit = settings.DoAccessibility;
            configuration.DoStructuredData = settings.DoSchema;
            configuration.DoContentExtraction = settings.DoContentExtraction;
            configuration.DoContentSearch = settings.DoContentSearch;
            // JavaScript snippets run only for the web crawler type. For example, with
            // DoJavaScriptSnippets true and CrawlerType set to SitemapsCrawler, the result is
            // false.
            configuration.DoJavaScriptSnippets = settings != null && settings.DoJavaScriptSnippets && settings.CrawlerType == Dalrotix.Configuration.Crawler.CrawlerType.WebCrawler;
            configuration.DoGoogleAnalyticsAudit = settings.DoGoogleAnalytics;
            configuration.DoGoogleSearchConsoleAudit = settings.DoGoogleSearchConsole;

            // For sitemap crawls, the front-end, mobile and technology flags are switched off in
            // the caller's settings object itself. The lines below then read those cleared values,
            // and the caller's settings keep them cleared after this returns.
            if (settings.CrawlerType == Dalrotix.Configuration.Crawler.CrawlerType.SitemapsCrawler)
            {
                // frontend stuff not available for sitemaps crawls. 
                settings.DoFrontend = false;
                settings.DoMobileAnalysis = false;
                settings.DoTechnologies = false;
            }

            // Resource analysis is forced on whenever the front-end or mobile audit is requested,
            // because both rely on it; DoResourceAnalysis alone can also enable it.
            configuration.ResourceAnalysis = settings.DoResourceAnalysis || settings.DoFrontend || settings.DoMobileAnalysis;
            configuration.DoFrontEndAudit = settings.DoFrontend;
            configuration.DoMobileAudit = settings.DoMobileAnalysis;
            configuration.DoSecurityAudit = settings.DoSecurity;

            configuration.GoogleAnalyticsUrlLimit = settings.GoogleAnalyticsUrlLimit;
            configuration.GoogleSearchConsoleUrlLimit = settings.GoogleSearchConsoleUrlLimit;
            // These browser settings are copied for every crawl; whether any rendering happens is
            // left to the code that consumes the configuration.
            configuration.ChromeSettings.RenderTimeout = settings.JavaScriptRenderingTimeout;
            configuration.ChromeSettings.EnableServiceWorkers = settings.EnableServiceWorkers;
            configuration.ChromeSettings.EnableShadowDom = settings.EnableShadowDom;
            configuration.ChromeSettings.EnableIframes = settings.EnableFlattenIframes;
            configuration.ChromeSettings.EnableSessionIsolation = settings.EnableSessionIsolation;
            configuration.ChromeSettings.CheckConsoleMessages = settings.CheckConsoleMessages;
            configuration.ChromeSettings.WaitUntilNavigation = settings.WaitUntilNavigation;
            configuration.ChromeSettings.LoadTimeout = settings.ChromeLoadTimeout;
            configuration.ChromeSettings.DoScreenCapture = settings.DoScreenShots;

            // Screen capture needs at least one target. With DoScreenShots true but both desktop
            // and mobile screenshots false, capture ends up false.
            if (settings != null && !settings.DoDesktopScreenShot && !settings.DoMobileScreenShot)
            {
                configuration.ChromeSettings.DoScreenCapture = false;
            }

            // The save path and the per-device capture flags are copied only when capture survived
            // the check above; otherwise they keep the configuration's starting values.
            if (configuration.ChromeSettings.DoScreenCapture)
            {
                configuration.ChromeSettings.ScreenCapturePath = settings.ScreenShotSavePath;
                configuration.ChromeSettings.DoMobileScreenCapture = settings.DoMobileScreenShot;
                configuration.ChromeSettings.DoDesktopScreenCapture = settings.DoDesktopScreenShot;
            }

            // IsMobile is only ever raised here, never cleared, so a false setting leaves the
            // configuration's starting value in place.
            if (settings.IsMobile)
            {
                configuration.IsMobile = true;
            }

            configuration.CheckSpellings = settings.SpellChecker;
            configuration.CheckSpellingsAuto = settings.SpellCheckerAuto;
            configuration.CheckSpellingsLanguageCode = settings.SpellCheckerLanguageCode;
            configuration.SaveContent = settings.SaveContent;
            configuration.ContentAreaDomNotCssSelector = settings.ContentAreaDomNotCssSelector;
            configuration.ExcludedLinkDomCssSelectors = settings.ExcludedLinkDomCssSelectors;

            // A front-end audit brings in technology detection, web vitals sampling and coverage
            // from the settings, and forces every per-resource analysis on, whatever the
            // individual resource flags say.
            if (configuration.DoFrontEndAudit)
            {
                configuration.DoTechnologiesAudit = settings.DoTechnologies;
                configuration.WebVitalsSample = settings.WebVitalsSample;
                configuration.DoCodeCoverageAudit = settings.DoCodeCoverageAnalysis;
                configuration.DoCssCoverageAudit = settings.DoCodeCoverageAnalysis;
                configuration.DoCodeCoverageAudit = settings.DoCodeCoverageAnalysis;

                configuration.DoImageAnalysis = true;
                configuration.DoCssAnalysis = true;
                configuration.DoJavaScriptAnalysis = true;
                configuration.DoPluginsAnalysis = true;
                configuration.DoVideoAnalysis = true;
                configuration.DoAudioAnalysis = true;
                configuration.DoIframeAnalysis = true;
                configuration.DoIframeAnalysis = true;
                configuration.DoFontAnalysis = true;

                configuration.PerformanceBudget = settings.PerformanceBudget;

                // Mobile front-end runs emulate the named device on a 4G profile with the CPU
                // throttled by a factor of 3.0. Desktop runs turn emulation off and use throttling
                // rate 0 on the Network speed profile.
                if (settings.IsMobile)
                {
                    configuration.ChromeSettings.EmulateDevice = true;
                    configuration.ChromeSettings.NetworkSpeed = NetworkSpeed.Regular4G;
                    configuration.ChromeSettings.CPUThrottlingRate = 3.0;
                    configuration.ChromeSettings.DeviceName = settings.MobileDeviceName;
                }
                else
                {
                    configuration.ChromeSettings.EmulateDevice = false;
                    configuration.ChromeSettings.NetworkSpeed = NetworkSpeed.Network;
                    configuration.ChromeSettings.CPUThrottlingRate = 0;
                }
            }
            else
            {
                // Without a front-end audit, each resource analysis follows its own setting, and
                // code coverage and technology detection are always off.
                configuration.DoImageAnalysis = settings.DoImageAnalysis;
                configuration.DoCssAnalysis = settings.DoCssAnalysis;
                configuration.DoJavaScriptAnalysis = settings.DoJavaScriptAnalysis;
                configuration.DoPluginsAnalysis = settings.DoPluginsAnalysis;
                configuration.DoVideoAnalysis = settings.DoVideoAnalysis;
                configuration.DoAudioAnalysis = settings.DoAudioAnalysis;
                configuration.DoIframeAnalysis = settings.DoIframeAnalysis;
                configuration.DoFontAnalysis = settings.DoFontAnalysis;

                configuration.DoCodeCoverageAudit = false;
                configuration.DoTechnologiesAudit = false;
            }

            // License limits come last so they override any user value. A MaxPagesToCrawl of 0 is
            // treated like an over-limit value and replaced with the cap.
            switch (licenseType)
            {
                case LicenseType.Trial:
                    // Trial page cap: 0 becomes 10000, 25000 becomes 10000, and 500 stays 500.
                    if (configuration.MaxPagesToCrawl == 0 || configuration.MaxPagesToCrawl > 10000)
                    {
                        configuration.MaxPagesToCrawl = 10000;
                    }

                    // Trial crawls are held to at most 4 threads and 4 URLs per second; lower
                    // values pass through unchanged.
                    if (configuration.MaxConcurrentThreadCount > 4)
                    {
                        configuration.MaxConcurrentThreadCount = 4;
                    }

                    if (configuration.MaxUrlsPerSecondCount > 4)
                    {
                        configuration.MaxUrlsPerSecondCount = 4;
                    }

                    // Trial licenses clear only the listed features. The per-resource analysis
                    // flags set earlier, for example by a front-end request, keep their values.
                    configuration.DoMobileAudit = false;
                    configuration.DoFrontEndAudit = false;
                    configuration.DoAccessibilityAudit = false;
                    configuration.CrawlAmpUrls = false;
                    configuration.DoCodeCoverageAudit = false;
                    configuration.DoChromeUxReport = false;
                    configuration.DoKeywords = false;
                    configuration.DoTechnologiesAudit = false;
                    configuration.InternationalAnalysis = false;
                    break;

                case LicenseType.Maximum:
                case LicenseType.SiteTirer:
                case LicenseType.Subscription:
                    // Three license types share a cap of 2,000,000 pages, with 0 mapped to that
                    // cap as well.
                    if (configuration.MaxPagesToCrawl == 0 || configuration.MaxPagesToCrawl > 2000000)
                    {
                        configuration.MaxPagesToCrawl = 2000000;
                    }
                    break;

                case LicenseType.AsyncAdvanced:
                    // AsyncAdvanced raises the cap to 50,000,000 pages, and 0 again maps to the
                    // cap.
                    if (configuration.MaxPagesToCrawl == 0 || configuration.MaxPagesToCrawl > 50000000)
                    {
                        configuration.MaxPagesToCrawl = 50000000;
                    }
                    break;

                case LicenseType.AsyncMaxAdvanced:
                    // AsyncMaxAdvanced raises the cap to 100,000,000 pages, and 0 again maps to
                    // the cap.
                    if (configuration.MaxPagesToCrawl == 0 || configuration.MaxPagesToCrawl > 100000000)
                    {
                        configuration.MaxPagesToCrawl = 100000000;
                    }
                    break;

                default:
                    // Any license type not listed above gets a fixed reduced setup. The Google
                    // settings objects passed in are replaced with new ones, the crawl runs as a
                    // sitemap crawl without sampling, link, external-URL and resource analysis are
                    // forced on, the front-end audit is off, and exactly 500 pages are crawled
                    // whatever was requested.
                    configuration.GoogleSearchConsoleSettings = new Contracts.Google.GoogleSearchConsole.GoogleSearchConsoleSettings();
                    configuration.GoogleAnalyticsSettings = new Contracts.Google.GoogleAnalytics.GoogleAnalyticsSettings();
                    configuration.CrawlerType = Dalrotix.Configuration.Crawler.CrawlerType.SitemapsCrawler;
                    configuration.DoSampleCrawl = false;
                    configuration.LinkAnalysis = true;
                    configuration.ExternalUrls = true;
                    configuration.ResourceAnalysis = true;
                    configuration.DoFrontEndAudit = false;
                    configuration.MaxPagesToCrawl = 500;

                    break;
            }

            // Runs after the license caps, so the Google Analytics URL limit can never exceed the
            // final page cap. For example, a trial with a limit of 50000 ends with 10000.
            if (configuration.GoogleAnalyticsUrlLimit > configuration.MaxPagesToCrawl)
            {
                configuration.GoogleAnalyticsUrlLimit = configuration.MaxPagesToCrawl;
            }

            // Same clamp for Search Console. A limit of 300 on the 500-page default path stays at
            // 300.
            if (configuration.GoogleSearchConsoleUrlLimit > configuration.MaxPagesToCrawl)
            {
                configuration.GoogleSearchConsoleUrlLimit = configuration.MaxPagesToCrawl;
            }

            // Hint ignore lists are copied unchanged, and no license case alters them.
            configuration.IgnoredHints = settings.IgnoredHints;
            configuration.UnIgnoredHints = settings.UnIgnoredHints;

            return configuration;
        }
    }
}
