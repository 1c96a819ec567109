/*
 * Prepares a crawl configuration from a start URL: Init stores the URL and its domain, root URL
 * and TLD, then derives Chrome timeouts, whether Chrome loads page resources, the blocked URL
 * patterns and the HTTP request headers from the audit flags and settings on the base class. The
 * steps depend on one another. InitLoadBrowserResources must run before SetBlockedUrlPatterns,
 * which reads the flag it sets. InitChromeTimeouts keeps the considered-loaded timeout in seconds
 * until GetCancellationTokenTimeout has read it, and only then converts it to milliseconds.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.Configuration.Crawler;
using System;
using System.Linq;
using System.Text;

namespace Dalrotix.WebsiteAuditor.Licensing;

public sealed class WebsiteAuditorConfiguration : WebsiteAuditorConfigurationBase
{
    public override void Init(string url)
    {
        Url = url;
        // The Uri constructor throws for a relative or malformed URL, and by then Url has already
        // been assigned.
        Uri = new Uri(url);

        DomainUrl = UriHelper.ToDomainUrl(Uri);
        RootDomainUrl = UriHelper.ToRootUrl(Uri);
        Tld = UriHelper.Tld(Uri);

        InitChromeTimeouts();
        InitLoadBrowserResources();
        SetBlockedUrlPatterns();
        SetHeaders();
    }

    public void InitChromeTimeouts()
    {
        ChromeConsideredLoadedTimeout = GetConsideredLoadedTime();

        var cancellationTokenTimeout = GetCancellationTokenTimeout();

        // Worked example: LoadTimeout 0 gives 30 s, and a RenderTimeout of 20 gives 30+20+10 = 60
        // s with no audits. That yields a crawler timeout of 70000 ms and a Chrome token timeout
        // of 65000 ms, so the Chrome token runs out 5 s earlier.
        CrawlerTaskTimeout = (cancellationTokenTimeout + 10) * 1000;
        ChromeTaskTokenTimeout = (cancellationTokenTimeout + 5) * 1000;

        ChromeConsideredLoadedTimeout *= 1000;

        // The same render wait is added to all three timeouts, so the gaps between them stay
        // fixed.
        CrawlerTaskTimeout += ChromeSettings.HtmlRenderWaitMs;
        ChromeTaskTokenTimeout += ChromeSettings.HtmlRenderWaitMs;
        ChromeConsideredLoadedTimeout += ChromeSettings.HtmlRenderWaitMs;
    }

    /// <summary>
    /// Sums seconds: the considered-loaded time, the render timeout and a base of 10, plus extras
    /// for each audit and for mobile emulation. For example, a mobile front-end audit on Regular3G
    /// with CPU rate 4 gives 60+2+40+30 = 132.
    /// </summary>
    private int GetCancellationTokenTimeout()
    {
        var consideredLoadedTimeout = ChromeConsideredLoadedTimeout;
        var timeoutSecs = consideredLoadedTimeout + ChromeSettings.RenderTimeout;

        timeoutSecs += 10;

        if (DoFrontEndAudit)
        {
            timeoutSecs += 2;
        }

        if (DoAccessibilityAudit)
        {
            timeoutSecs += 30;
        }

        if (DoFrontEndAudit)
        {
            if (DoMobileAudit || IsMobile)
            {
                // Network speeds not listed here add nothing.
                switch (ChromeSettings.NetworkSpeed)
                {
                    case NetworkSpeed.RegularGPRS:
                        timeoutSecs += 60;
                        break;

                    case NetworkSpeed.Good2G:
                    case NetworkSpeed.Regular2G:
                        timeoutSecs += 50;
                        break;

                    case NetworkSpeed.Good3G:
                    case NetworkSpeed.Regular3G:
                        timeoutSecs += 40;
                        break;

                    case NetworkSpeed.Regular4G:
                    case NetworkSpeed.LightHouse:
                        timeoutSecs += 90;
                        break;
                }

                // CPU throttling rates other than 2, 3 and 4 add nothing.
                switch (ChromeSettings.CPUThrottlingRate)
                {
                    case 2:
                        timeoutSecs += 10;
                        break;
                    case 3:
                        timeoutSecs += 20;
                        break;
                    case 4:
                        timeoutSecs += 30;
                        break;
                }


            }
            else
            {
                // A desktop front-end audit adds a flat 30 s.
                timeoutSecs += 30;
            }
        }

        return timeoutSecs;
    }

    private int GetConsideredLoadedTime()
    {
        // Zero means unset and falls back to 30 seconds.
        return ChromeSettings.LoadTimeout != 0
            ? ChromeSettings.LoadTimeout
            : 30;
    }

    public void SetHeaders()
    {
        // Clearing first makes repeated calls rebuild the headers instead of stacking them.
        HttpHeaders.Clear();

        if (CustomHeaders != null && CustomHeaders.Count > 0)
        {
            foreach (var header in CustomHeaders)
            {
                // Names that are empty are skipped, and for duplicate names the first one wins.
                if (header.Name.IsNotNullOrEmpty() && !HttpHeaders.ContainsKey(header.Name))
                {
                    HttpHeaders.TryAdd(header.Name, header.Value);
                }
            }
        }

        // Because of TryAdd, a custom Authorization header takes precedence over the Basic
        // credentials built here.
        if (IsHttpAuthenticationEnabled && HttpAuthType == HttpAuthType.Basic && !string.IsNullOrEmpty(HttpUsername) && !string.IsNullOrEmpty(HttpPassword))
        {
            var s = string.Intern(Convert.ToBase64String(Encoding.ASCII.GetBytes(HttpUsername + ":" + HttpPassword)));
            HttpHeaders.TryAdd("Authorization", string.Intern("Basic " + s));
        }

        // For example, "de-DE" becomes "de-DE,en;q=0.9", and an empty value gives
        // "en-US,en;q=0.9"; a custom Accept-Language header is kept.
        var acceptLanguage = AcceptLanguage.IsNullOrEmpty() ? "en-US" : AcceptLanguage;
        HttpHeaders.TryAdd("Accept-Language", acceptLanguage + ",en;q=0.9");
    }

    private void InitLoadBrowserResources()
    {
        ChromeSettings.LoadBrowserResources = ResourceAnalysis ||
                                              IsFormsAuthenticationEnabled ||
                                              DoFrontEndAudit ||
                                              DoMobileAudit ||
                                              ChromeSettings.DoScreenCapture;
    }

    public override void SetBlockedUrlPatterns()
    {
        // Without explicit blocking settings, the legacy third-party tracking flag decides.
        var settings = ResourceBlocking ?? ResourceBlockingSettings.FromLegacySettings(BlockThirdPartyTrackingScripts);
        var categories = settings.EnabledCategories;

        // The bitwise AND keeps only the categories that fall inside AllTracking.
        if (DoFrontEndAudit)
            categories &= ResourceBlockingCategory.AllTracking;

        // Ads and retargeting are always blocked when nothing needs the page resources.
        if (!ResourceAnalysis && !ChromeSettings.LoadBrowserResources)
            categories |= ResourceBlockingCategory.AdsAndRetargeting;

        var patterns = new List<string>(ResourceBlockingCategoryRegistry.GetChromePatterns(categories));

        var customDomains = ResourceBlockingInputSanitizer.SanitizeDomains(settings.CustomBlockedDomains);
        patterns.AddRange(ResourceBlockingInputSanitizer.DomainsToChromePatterns(customDomains));

        var customPatterns = ResourceBlockingInputSanitizer.SanitizeUrlPatterns(settings.CustomBlockedUrlPatterns);
        patterns.AddRange(customPatterns);

        if (!DoFrontEndAudit)
            patterns.Add("*://translate.googleapis.com*");

        var allowedDomains = ResourceBlockingInputSanitizer.SanitizeDomains(settings.CustomAllowedDomains);

        // Only patterns that match an allowed-domain pattern exactly (ordinal) are removed, so
        // category patterns covering that domain in another form stay.
        if (allowedDomains.Length > 0)
        {
            var allowedPatterns = new HashSet<string>(ResourceBlockingInputSanitizer.DomainsToChromePatterns(allowedDomains), StringComparer.Ordinal);
            patterns.RemoveAll(p => allowedPatterns.Contains(p));
        }

        BlockedUrlPatterns = new ReadOnlyCollection<string>(patterns);

        // The Web Vitals list always uses every tracking category, whatever the user settings are.
        var perfPatterns = ResourceBlockingCategoryRegistry.GetChromePatterns(ResourceBlockingCategory.AllTracking);
        BlockedUrlPatternsForWebVitals = new ReadOnlyCollection<string>(perfPatterns.ToList());
    }
}
