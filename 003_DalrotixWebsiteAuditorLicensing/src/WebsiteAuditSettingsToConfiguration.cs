/*
 * Builds a crawler configuration from the crawl settings chosen in the start crawl screen, then
 * narrows it to what the given license type allows. A single static method copies the settings
 * field by field. Along the way it derives some flags from others: sample crawl from the audit
 * type, resource analysis from the frontend and mobile choices, and screenshot options from the
 * device choices. It also writes a few changes back into the settings object it was passed. The
 * license switch runs after all copying, so its page caps and feature switches override the user's
 * choices, and the Google URL limits are then cut to the final page cap.
 */
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleAnalytics;
using Dalrotix.WebsiteAuditor.Contracts.Google.GoogleSearchConsole;

namespace Dalrotix.WebsiteAuditor.Licensing
{
    /// <summary>
    /// Stateless helper with no fields; each call works only on its arguments and returns a new
    /// configuration.
    /// </summary>
    public static class WebsiteAuditSettingsToConfiguration
    {
        // This is used when creating a new crawl with the (new) start crawl UX
        public static IWebsiteAuditorConfiguration CreateConfiguration(WebsiteAuditCrawlSettings settings, LicenseType licenseType)
        {
            // Each call starts from a fresh configuration, so any property not assigned below
            // keeps whatever value the WebsiteAuditorConfiguration constructor gives it.
            var config = new WebsiteAuditorConfiguration();
            config.Url = settings.Url;
            config.Tld = settings.Tld;
            config.DoSampleCrawl = settings.DoSampleCrawl;
            config.AuditType = settings.AuditType;
            // The sample flag ends up following the audit type: it is true only when AuditType is
            // WebsiteAuditType.Sample.
            config.DoSampleCrawl = config.AuditType == WebsiteAuditType.Sample;
            config.SaveDisallowedUrls = settings.DoSaveDisallowedUrls;
            config.SampleCrawlMaximumCrawlDepth = settings.SampleCrawlMaximumCrawlDepth;
            config.SampleCrawlMaximumPagesPerDepth = settings.SampleCrawlMaximumPagesPerDepth;

            config.DoSeoAudit = settings.DoSeoAudit;
            config.DoResponseVsRender = settings.DoResponseVsRender;
            // This sets NewRuleSet on the caller's own AxeSettings object, and that same object is
            // then handed to the configuration, so the caller's settings and the returned
            // configuration both see the flag.
            settings.AxeSettings.NewRuleSet = true;
            config.AxeSettings = settings.AxeSettings;


            // The link, external URL, subdomain, readability and duplicate content options are
            // copied only when the SEO audit is on; otherwise they keep the configuration's
            // initial values.
            if (config.DoSeoAudit)
            {
                config.LinkAnalysis = settings.DoLinkAnalysis;
                config.ExternalUrls = settings.DoExternalUrls;
                config.SubdomainConfiguration = settings.SubdomainConfiguration;
                config.DoReadability = settings.DoReadability;
                config.DoDuplicateContent = settings.DoDuplicateContent;

                // Do similar content is reliant on do duplicate content
                if (config.DoDuplicateContent)
                {
                    // When duplicate content is off, DoSimilarContent is not assigned and keeps
                    // its initial value, whatever DoNearDuplicateContent says.
                    config.DoSimilarContent = settings.DoNearDuplicateContent;
                }
            }

            config.InfiniteScroll = settings.EnableInfiniteScroll;
            config.InternationalAnalysis = settings.DoInternationalAnalysis;
            config.CrawlAmpUrls = settings.DoAmpAnalysis;
            config.CrawlerType = settings.CrawlerType;
            config.MaxUrlsPerSecondCount = settings.MaximumNumberUrlsPerSecond;
            config.MaxConcurrentThreadCount = settings.MaximumNumberThreads;
            config.LimitUrlsPerSecond = settings.LimitUrlsPerSecond;
            config.XmlSitemaps = settings.XmlSitemapList;
            config.CdnHosts = settings.CdnHosts;
            config.VirtualRobotsTxt = settings.VirtualRobotsTxt;
            config.MaxPagesToCrawl = settings.MaximumPagesToCrawl;
            config.MaxCrawlDepth = settings.MaximumCrawlDepth;
            config.ExcludedUrls = settings.ExcludedUrlList;
            config.ExcludedExternalUrlList = settings.ExcludedExternalUrlList;
            config.IncludeUrls = settings.IncludeUrlList;
            config.ExcludedLinkDomCssSelectors = settings.ExcludedLinkDomCssSelectors;
            config.SecondaryIncludeUrls = settings.SecondaryIncludeUrlList;
            config.ProxyPort = settings.ProxyPort;
            config.ProxyHost = settings.ProxyHost;
            config.ProxyUsername = settings.ProxyUsername;
            config.ProxyPassword = settings.ProxyPassword;
            config.LocalProxyPort = settings.LocalProxyPort;
            config.IsHttpAuthenticationEnabled = settings.EnableHttpAuthentication;
            config.HttpUsername = settings.HttpUsername;
            config.HttpPassword = settings.HttpPassword;
            config.RespectRobotsDirectives = settings.RespectRobotsDirectives;
            config.UserAgentString = settings.UserAgentString;
            config.RobotsDotTextUserAgentString = settings.BotUserAgentString;
            config.ShouldCrawlPagesOutsideOfDirectory = settings.CrawlPagesOutsideOfDirectory;
            config.EnableCookies = settings.RequiresCookies;
            config.MaxRetryCount = settings.MaximumRetryCount;
            config.MinRetryDelayInMilliseconds = settings.MinimumRetryDelayInMilliseconds;
            config.HttpRequestTimeoutInSeconds = settings.HttpResponseTimeout;
            config.HttpRequestMaxAutoRedirects = settings.RedirectsToFollow;
            config.FollowAllHttpRequestRedirects = settings.FollowAllRedirects;
            config.SaveHtml = settings.DoSaveHtml;

            // HTML is saved if either option asks for it; for example, DoSaveHtml false with
            // SaveHtmlUncompressed true still gives SaveHtml true.
            if (!config.SaveHtml)
            {
                config.SaveHtml = settings.SaveHtmlUncompressed;
            }

            config.CrawlDisallowedUrls = settings.DoCrawlDisallowedUrls;
            config.CrawlNoindexedUrls = settings.AuditNoindexedUrls;
            config.DontCrawlAlternateUrls = settings.DontCrawlAlternateUrls;
            config.DontCrawlCanonicalUrls = settings.DontCrawlCanonicalUrls;
            config.DontCrawlPaginationUrls = settings.DontCrawlPaginationUrls;
            config.IgnoreNoindex = settings.IgnoreNoindex;
            config.FollowInternalNofollowLinks = settings.DoFollowInternalNofollowUrls;
            config.FollowExternalNofollowLinks = settings.DoFollowExternalNofollowUrls;
            config.GoogleDays = settings.GoogleDays;
            config.GoogleSearchConsoleSettings = settings.GoogleSearchConsoleSettings;
            config.GoogleAnalyticsSettings = settings.GoogleAnalyticsSettings;
            config.CustomHeaders = settings.CustomHeaders;
            config.AcceptLanguage = settings.AcceptLanguage;
            config.AcceptLanguages = settings.AcceptLanguages;
            config.DoKeywords = settings.DoKeywordsAnalysis;
            config.DoChromeUxReport = settings.DoChromeUxReportAnalysis;
            config.BrandKeywords = settings.BrandKeywordList;

            config.CrawlUrlList = settings.CrawlUrlList;
            config.CrawlGoogleAnalytics = settings.CrawlGoogleAnalytics;
            config.CrawlGoogleSearchConsole = settings.CrawlGoogleSearchConsole;
            config.CrawlSitemaps = settings.CrawlSitemaps;
            config.CrawlWebsite = settings.CrawlWebsite;

            // ParseTables is nullable, and an unset value is treated as a request to parse tables.
            config.DoParseTables = settings.ParseTables ?? true;
            config.DoAccessibilityAudit = settings.DoAccessibility;
            config.DoStructuredData = settings.DoSchema;
            config.DoContentExtraction = settings.DoContentExtraction;
            config.DoContentSearch = settings.DoContentSearch;
            
            // The property pattern matches only when snippets are requested and the crawler is the
            // normal crawler; with any other crawler type the flag is false even if snippets were
            // requested.
            config.DoJavaScriptSnippets = settings is { DoJavaScriptSnippets: true, CrawlerType: Dalrotix.Configuration.Crawler.CrawlerType.NormalCrawler };
            config.DoGoogleAnalyticsAudit = settings.DoGoogleAnalytics;
            config.DoGoogleSearchConsoleAudit = settings.DoGoogleSearchConsole;

            // This writes into the caller's settings before they are read on the lines below. A
            // sitemap crawl can therefore turn on ResourceAnalysis only through
            // DoResourceAnalysis, and it never takes the frontend branch further down. The cleared
            // flags also stay cleared on the caller's object.
            if (settings.CrawlerType == Dalrotix.Configuration.Crawler.CrawlerType.SitemapCrawler)
            {
                settings.DoFrontend = false;
                settings.DoMobileAnalysis = false;
                settings.DoTechnologies = false;
            }

            // Resource analysis is on if any one of the three choices is on; for example, only
            // DoMobileAnalysis true still gives true.
            config.ResourceAnalysis = settings.DoResourceAnalysis || settings.DoFrontend || settings.DoMobileAnalysis;
            config.DoFrontEndAudit = settings.DoFrontend;
            config.DoMobileAudit = settings.DoMobileAnalysis;
            config.DoSecurityAudit = settings.DoSecurity;
            config.GoogleAnalyticsUrlLimit = settings.GoogleAnalyticsUrlLimit;
            config.GoogleSearchConsoleUrlLimit = settings.GoogleSearchConsoleUrlLimit;

            // These browser options are written into the configuration's existing ChromeSettings
            // object, which the screenshot and device emulation steps below keep filling.
            config.ChromeSettings.RenderTimeout = settings.JavaScriptRenderingTimeout;
            config.ChromeSettings.EnableServiceWorkers = settings.EnableServiceWorkers;
            config.ChromeSettings.EnableShadowDom = settings.EnableShadowDom;
            config.ChromeSettings.EnableIframes = settings.EnableFlattenIframes;
            config.ChromeSettings.EnableSessionIsolation = settings.EnableSessionIsolation;
            config.ChromeSettings.CheckConsoleMessages = settings.CheckConsoleMessages;
            config.ChromeSettings.WaitUntilNavigation = settings.WaitUntilNavigation;
            config.ChromeSettings.LoadTimeout = settings.ChromeLoadTimeout;
            config.ChromeSettings.DoScreenCapture = settings.DoScreenShots;

            // enforce not taking screenshots if neither desktop nor mobile screenshots are selected
            if (settings is { DoDesktopScreenShot: false, DoMobileScreenShot: false })
            {
                config.ChromeSettings.DoScreenCapture = false;
            }

            // The save path and per-device flags are copied only when capture survived the check
            // above; otherwise they keep ChromeSettings' initial values.
            if (config.ChromeSettings.DoScreenCapture)
            {
                config.ChromeSettings.ScreenCapturePath = settings.ScreenShotSavePath;
                config.ChromeSettings.DoMobileScreenCapture = settings.DoMobileScreenShot;
                config.ChromeSettings.DoDesktopScreenCapture = settings.DoDesktopScreenShot;
            }

            // This only ever sets the flag to true; a non-mobile request leaves IsMobile at its
            // initial value.
            if (settings.IsMobile)
            {
                config.IsMobile = true;
            }

            config.CheckSpellings = settings.SpellChecker;
            config.CheckSpellingsAuto = settings.SpellCheckerAuto;
            config.CheckSpellingsLanguageCode = settings.SpellCheckerLanguageCode;

            config.SaveContent = settings.SaveContent;
            config.ContentAreaDomNotCssSelector = settings.ContentAreaDomNotCssSelector;
            config.ExcludedLinkDomCssSelectors = settings.ExcludedLinkDomCssSelectors;

            // During the audit! When performance, technologies and css coverage audits are enabled
            // we want to perform the below analysis
            if (config.DoFrontEndAudit)
            {
                // With the frontend audit on, every resource analysis type is switched on
                // regardless of its own setting. Technologies, web vitals sampling, code coverage
                // and the performance budget follow the user's choices.
                config.DoTechnologiesAudit = settings.DoTechnologies;
                config.WebVitalsSample = settings.WebVitalsSample;
                config.DoCodeCoverageAudit = settings.DoCodeCoverageAnalysis;
                config.DoCssCoverageAudit = settings.DoCodeCoverageAnalysis;
                config.DoCodeCoverageAudit = settings.DoCodeCoverageAnalysis;
                config.DoImageAnalysis = true;
                config.DoCssAnalysis = true;
                config.DoJavaScriptAnalysis = true;
                config.DoPluginsAnalysis = true;
                config.DoVideoAnalysis = true;
                config.DoAudioAnalysis = true;
                config.DoIframeAnalysis = true;
                config.DoIframeAnalysis = true;
                config.DoFontAnalysis = true;

                config.PerformanceBudget = settings.PerformanceBudget;

                // and for mobile rendering, we may want to emulate a mobile device, and simulate slow network.

                if (settings.IsMobile)
                {
                    // A mobile request emulates the named device with the Regular4G network speed
                    // and a CPU throttling rate of 3. Otherwise emulation is off, the network runs
                    // at full speed and the throttling rate is 0.
                    config.ChromeSettings.EmulateDevice = true;
                    config.ChromeSettings.NetworkSpeed = NetworkSpeed.Regular4G;
                    config.ChromeSettings.CPUThrottlingRate = 3;
                    config.ChromeSettings.DeviceName = settings.MobileDeviceName;
                }
                else
                {
                    config.ChromeSettings.EmulateDevice = false;
                    config.ChromeSettings.NetworkSpeed = NetworkSpeed.FullSpeed;
                    config.ChromeSettings.CPUThrottlingRate = 0;
                }
            }
            else
            {
                // Just critical resource analysis!
                config.DoImageAnalysis = settings.DoImageAnalysis;
                // Without the frontend audit, each resource type follows its own setting, while
                // code coverage and technologies are forced off.
                config.DoCssAnalysis = settings.DoCssAnalysis;
                config.DoJavaScriptAnalysis = settings.DoJavaScriptAnalysis;
                config.DoPluginsAnalysis = settings.DoPluginsAnalysis;
                config.DoVideoAnalysis = settings.DoVideoAnalysis;
                config.DoAudioAnalysis = settings.DoAudioAnalysis;
                config.DoIframeAnalysis = settings.DoIframeAnalysis;
                config.DoFontAnalysis = settings.DoFontAnalysis;
                config.DoCodeCoverageAudit = false;
                config.DoTechnologiesAudit = false;
            }

            // The license is applied last so its limits override the user's values. In every
            // listed license case, a page cap of zero is treated as unset and replaced by that
            // license's ceiling.
            switch (licenseType)
            {
                case LicenseType.LT_Free:
                    // Free license example: 0 pages becomes 10000, 25000 becomes 10000 and 5000
                    // stays 5000. Threads and URLs per second are each capped at 4, and the listed
                    // audits are switched off.
                    if (config.MaxPagesToCrawl == 0 || config.MaxPagesToCrawl > 10000)
                        config.MaxPagesToCrawl = 10000;
                    if (config.MaxConcurrentThreadCount > 4)
                        config.MaxConcurrentThreadCount = 4;
                    if (config.MaxUrlsPerSecondCount > 4)
                        config.MaxUrlsPerSecondCount = 4;
                    config.DoMobileAudit = false;
                    config.DoFrontEndAudit = false;
                    config.DoAccessibilityAudit = false;
                    config.CrawlAmpUrls = false;
                    config.DoCodeCoverageAudit = false;
                    config.DoChromeUxReport = false;
                    config.DoKeywords = false;
                    config.DoTechnologiesAudit = false;
                    config.InternationalAnalysis = false;
                    break;
                // Standard, Pro and extended trial licenses share a ceiling of 2000000 pages and
                // keep every feature the user chose.
                case LicenseType.LT_Standard:
                case LicenseType.LT_Pro:
                case LicenseType.LT_TrialExtended:
                    if (config.MaxPagesToCrawl == 0 || config.MaxPagesToCrawl > 2000000)
                    {
                        config.MaxPagesToCrawl = 2000000;
                    }

                    break;
                // Yearly enterprise licenses raise the ceiling to 50000000 pages.
                case LicenseType.LT_EnterpriseYearly:
                    if (config.MaxPagesToCrawl == 0 || config.MaxPagesToCrawl > 50000000)
                    {
                        config.MaxPagesToCrawl = 50000000;
                    }

                    break;
                // Custom enterprise licenses raise the ceiling to 100000000 pages.
                case LicenseType.LT_EnterpriseCustom:
                    if (config.MaxPagesToCrawl == 0 || config.MaxPagesToCrawl > 100000000)
                    {
                        config.MaxPagesToCrawl = 100000000;
                    }

                    break;
                // Any license value not listed above gets a fixed, restricted setup. The Google
                // settings are replaced with new empty objects, the crawler becomes the sitemap
                // crawler, sample crawling and the frontend audit are off, and link, external URL
                // and resource analysis are on. The page cap is set to 500 unconditionally, even
                // if the user asked for fewer.
                default:
                    config.GoogleSearchConsoleSettings = new GoogleSearchConsoleSettings();
                    config.GoogleAnalyticsSettings = new GoogleAnalyticsSettings();
                    config.CrawlerType = Dalrotix.Configuration.Crawler.CrawlerType.SitemapCrawler;
                    config.DoSampleCrawl = false;
                    config.LinkAnalysis = true;
                    config.ExternalUrls = true;
                    config.ResourceAnalysis = true;
                    config.DoFrontEndAudit = false;
                    config.MaxPagesToCrawl = 500;
                    break;
            }

            // This runs after the license switch, so the limit is compared with the final page
            // cap; for example, a free license with a Google Analytics limit of 20000 ends with
            // 10000, and an unlisted license ends with 500.
            if (config.GoogleAnalyticsUrlLimit > config.MaxPagesToCrawl)
            {
                config.GoogleAnalyticsUrlLimit = config.MaxPagesToCrawl;
            }

            // The Search Console limit is capped the same way, so neither Google source asks for
            // more URLs than the crawl may hold.
            if (config.GoogleSearchConsoleUrlLimit > config.MaxPagesToCrawl)
            {
                config.GoogleSearchConsoleUrlLimit = config.MaxPagesToCrawl;
            }

            // The ignored and un-ignored hint lists are copied after the license step and are not
            // touched by it.
            config.IgnoredHints = settings.IgnoredHints;
            config.UnIgnoredHints = settings.UnIgnoredHints;
            return config;
        }
    }
}
