using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Dalrotix.Configuration.Crawler;

namespace Dalrotix.WebsiteAuditor.Licensing
{
    public sealed class WebsiteAuditorConfiguration : WebsiteAuditorConfigurationBase
    {
        /// <summary>
        /// Derives the URL parts from the given url, then builds timeouts, resource loading, block
        /// patterns and headers. InitLoadBrowserResources must run before SetBlockedUrlPatterns,
        /// which reads ChromeSettings.LoadBrowserResources. new Uri throws on a relative or
        /// malformed url.
        /// </summary>
        public override void Init(string url)
        {
            Url = url;
            Uri = new Uri(url);
            DomainUrl = UriHelper.ToDomainUrl(Uri);
            RootDomainUrl = UriHelper.ToRootUrl(Uri);
            Tld = UriHelper.Tld(Uri);

            InitChromeTimeouts();
            InitLoadBrowserResources();
            SetBlockedUrlPatterns();
            SetHeaders();
        }

        /// <summary>
        /// Order matters: the considered-loaded time must be set, still in seconds, before
        /// GetCancellationTokenTimeout reads it, and only then converted to milliseconds. For
        /// example, LoadTimeout 0, RenderTimeout 10 and no audits give timeout 40, so
        /// CrawlerTaskTimeout is 50000 ms, ChromeTaskTokenTimeout is 45000 ms and
        /// ChromeConsideredLoadedTimeout is 30000 ms, each plus HtmlRenderWaitMs.
        /// </summary>
        public void InitChromeTimeouts()
        {
            ChromeConsideredLoadedTimeout = GetConsideredLoadedTime();
            var timeout = GetCancellationTokenTimeout();

            // note, the above timeout is in seconds, below is in milliseconds
            CrawlerTaskTimeout = (timeout + 10) * 1000;
            // The Chrome token expires 5 seconds before the crawler task, so the task outlives the
            // browser work it wraps.
            ChromeTaskTokenTimeout = (timeout + 5) * 1000;
            ChromeConsideredLoadedTimeout = ChromeConsideredLoadedTimeout * 1000;

            // Add on the setting for HtmlRenderWaitTime
            CrawlerTaskTimeout += ChromeSettings.HtmlRenderWaitMs;
            ChromeTaskTokenTimeout += ChromeSettings.HtmlRenderWaitMs;
            ChromeConsideredLoadedTimeout += ChromeSettings.HtmlRenderWaitMs;
        }

        /// <summary>
        /// Returns seconds: the considered-loaded time plus the render timeout, plus audit
        /// allowances. It must be called before ChromeConsideredLoadedTimeout is converted to
        /// milliseconds.
        /// </summary>
        private int GetCancellationTokenTimeout()
        {
            var timeout = ChromeConsideredLoadedTimeout + ChromeSettings.RenderTimeout;

            if (DoAccessibilityAudit)
                timeout += 30;

            if (DoFrontEndAudit)
            {
                // Throttled mobile renders get extra time by network speed and CPU rate. Speeds
                // and rates with no case add nothing, including FullSpeed and CPU rate 0.
                if (DoMobileAudit || IsMobile)
                {
                    switch (ChromeSettings.NetworkSpeed)
                    {
                        case NetworkSpeed.Slow3G:
                            timeout += 60;
                            break;
                        case NetworkSpeed.GPRS:
                        case NetworkSpeed.Regular3G:
                            timeout += 50;
                            break;
                        case NetworkSpeed.Good3G:
                        case NetworkSpeed.DSL:
                            timeout += 40;
                            break;
                        case NetworkSpeed.Regular4G:
                        case NetworkSpeed.WifiSlow:
                            timeout += 90;
                            break;
                    }

                    switch (ChromeSettings.CPUThrottlingRate)
                    {
                        case 2:
                            timeout += 10;
                            break;
                        case 3:
                            timeout += 20;
                            break;
                        case 4:
                            timeout += 30;
                            break;
                    }
                }
                else
                {
                    // A desktop front-end audit gets a flat 30 seconds.
                    timeout += 30;
                }
            }

            return timeout;
        }

        /// <summary>
        /// A LoadTimeout of 0 means the default of 30 seconds. Any other value is passed through as
        /// seconds.
        /// </summary>
        private int GetConsideredLoadedTime()
        {
            // if Chrome timeout is default
            if (ChromeSettings.LoadTimeout == 0)
            {
                // 30 seconds
                return 30;
            }

            return ChromeSettings.LoadTimeout;
        }

        /// <summary>
        /// Rebuilds HttpHeaders from scratch, so repeated calls don't pile up entries. Custom
        /// headers go in first, so on a duplicate name the first one wins. Because TryAdd keeps
        /// existing keys, a custom Authorization or Accept-Language header takes precedence over
        /// the ones added below.
        /// </summary>
        public void SetHeaders()
        {
            HttpHeaders.Clear();

            if (CustomHeaders != null && CustomHeaders.Count > 0)
            {
                foreach (CustomHeader header in CustomHeaders)
                {
                    // Entries with an empty name are skipped.
                    if (header.Name.IsNotNullOrEmpty() && !HttpHeaders.ContainsKey(header.Name))
                    {
                        HttpHeaders.TryAdd(header.Name, header.Value);
                    }
                }
            }

            if (IsHttpAuthenticationEnabled && HttpAuthType == HttpAuthType.AuthType_Basic &&
                !string.IsNullOrEmpty(HttpUsername) && !string.IsNullOrEmpty(HttpPassword))
            {
                // Basic auth is added only when both username and password are non-empty.
                // Encoding.ASCII turns non-ASCII characters into '?'.
                var plainText = $"{HttpUsername}:{HttpPassword}";
                var base64 = Encoding.ASCII.GetBytes(plainText);
                var base64Str = string.Intern(Convert.ToBase64String(base64));
                HttpHeaders.TryAdd("Authorization", string.Intern("Basic " + base64Str));
            }

            // An empty AcceptLanguage falls back to en-US, so "fr-FR" becomes "fr-FR,en;q=0.9".
            var acceptLanguage = AcceptLanguage.IsNullOrEmpty() ? "en-US" : AcceptLanguage;
            HttpHeaders.TryAdd("Accept-Language", acceptLanguage + ",en;q=0.9");
        }

        private void InitLoadBrowserResources()
        {
            // Browser resources are loaded whenever any enabled feature needs page sub-resources,
            // forms login or screenshots.
            ChromeSettings.LoadBrowserResources = ResourceAnalysis || IsFormsAuthenticationEnabled || DoFrontEndAudit ||
                                                  DoMobileAudit || ChromeSettings.DoScreenCapture;
        }

        // Documentation: https://chromedevtools.github.io/devtools-protocol/tot/Fetch/#event-requestPaused
        // Note that url patterns are NOT regexes, they are glob-style wildcard methods where only * and ? are supported.
        // Also, they MUST start with "*://" so if not specified, use that for the "blocked url" which is fairly 
        // useless considering you can specify the entire URL (i.e. "*://domain.com/this/next/is/blocked.js"
        //
        // If you only need to get the main html, css, headers and do a screenshot, you could block image and media access,
        // which would save a large amount of bandwidth and time since the url won't be fetched from the network (but it 
        // is still considered as a request). 
        public override void SetBlockedUrlPatterns()
        {
            // Legacy settings are converted only when no ResourceBlocking object is set.
            var settings = ResourceBlocking ?? ResourceBlockingSettings.FromLegacySettings(BlockThirdPartyTrackingScripts);

            // Compose the user's chosen category mask
            var effectiveCategories = settings.EnabledCategories;

            // Frontend audit needs every other resource — keep only ad/tracker blocking
            if (DoFrontEndAudit)
                effectiveCategories &= ResourceBlockingCategory.AdsAndTracking;

            // When no downstream analysis needs browser resources, force-enable the media
            // category into the mask so large assets don't burn bandwidth and CPU during rendering.
            if (!ResourceAnalysis && !ChromeSettings.LoadBrowserResources)
                effectiveCategories |= ResourceBlockingCategory.Media;

            // Category patterns come first, then custom domains and URL patterns. Allowed domains
            // are removed only after all of these are added.
            var patterns = new List<string>(
                ResourceBlockingCategoryRegistry.GetChromePatterns(effectiveCategories));

            // User-custom patterns are added on top of the category patterns
            var customDomains = ResourceBlockingInputSanitizer.SanitizeDomains(settings.CustomBlockedDomains);
            patterns.AddRange(ResourceBlockingInputSanitizer.DomainsToChromePatterns(customDomains));
            patterns.AddRange(ResourceBlockingInputSanitizer.SanitizeUrlPatterns(settings.CustomBlockedUrlPatterns));

            // This host is blocked only outside front-end audits, where every resource is wanted.
            if (!DoFrontEndAudit)
                patterns.Add("*://translate.googleapis.com*");

            // Strip allowed-domain patterns last so allow overrides every block tier
            var allowedDomains = ResourceBlockingInputSanitizer.SanitizeDomains(settings.CustomAllowedDomains);
            if (allowedDomains.Length > 0)
            {
                var allowedPatterns = new HashSet<string>(
                    ResourceBlockingInputSanitizer.DomainsToChromePatterns(allowedDomains),
                    StringComparer.Ordinal);
                // Removal is by exact, case-sensitive string match. It therefore strips only
                // patterns identical to the ones generated for the allowed domains, not broader
                // globs that also match them.
                patterns.RemoveAll(p => allowedPatterns.Contains(p));
            }

            BlockedUrlPatterns = patterns.AsReadOnly();

            // Web Vitals render uses a separate, minimal list — only ad/tracker noise.
            var webVitalsPatterns = ResourceBlockingCategoryRegistry.GetChromePatterns(ResourceBlockingCategory.AdsAndTracking);
            // Built separately from the main list, so user choices and allowed domains don't
            // affect it.
            BlockedUrlPatternsForWebVitals = new ReadOnlyCollection<string>(webVitalsPatterns.ToList());
        }
    }
}
