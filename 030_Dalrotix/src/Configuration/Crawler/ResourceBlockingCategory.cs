using System;

namespace Dalrotix.Configuration.Crawler
{
    /// <summary>
    /// Granular categories that can be blocked during a headless crawl.
    /// </summary>
    [Flags]
    public enum ResourceBlockingCategory : long
    {
        /// <summary>
        /// No blocking.
        /// </summary>
        None = 0,

        /// <summary>
        /// Blocks downloadable files.
        /// </summary>
        Downloads = 1,

        /// <summary>
        /// Blocks media files.
        /// </summary>
        Media = 1 << 1,

        /// <summary>
        /// Blocks font files.
        /// </summary>
        Fonts = 1 << 2,

        /// <summary>
        /// Blocks image files.
        /// </summary>
        Images = 1 << 3,

        /// <summary>
        /// Blocks video embeds.
        /// </summary>
        VideoEmbeds = 1 << 4,

        /// <summary>
        /// Blocks map embeds.
        /// </summary>
        Maps = 1 << 5,

        /// <summary>
        /// Blocks analytics and tag managers.
        /// </summary>
        AnalyticsAndTagManagers = 1 << 6,

        /// <summary>
        /// Blocks Adobe Analytics.
        /// </summary>
        AdobeAnalytics = 1 << 7,

        /// <summary>
        /// Blocks advertising and retargeting services.
        /// </summary>
        AdsAndRetargeting = 1 << 8,

        /// <summary>
        /// Blocks tracking beacons and pixels.
        /// </summary>
        BeaconsAndPixels = 1 << 9,

        /// <summary>
        /// Blocks marketing automation scripts.
        /// </summary>
        MarketingAutomation = 1 << 10,

        /// <summary>
        /// Blocks social media widgets and embeds.
        /// </summary>
        SocialMedia = 1 << 11,

        /// <summary>
        /// Blocks heatmap and session recording tools.
        /// </summary>
        HeatmapAndSession = 1 << 12,

        /// <summary>
        /// Blocks A/B testing tools.
        /// </summary>
        ABTesting = 1 << 13,

        /// <summary>
        /// Blocks consent and cookie banners.
        /// </summary>
        ConsentAndCookies = 1 << 14,

        /// <summary>
        /// Blocks intelligence and fraud detection scripts.
        /// </summary>
        IntelligenceAndFraud = 1 << 15,

        /// <summary>
        /// Blocks captcha services.
        /// </summary>
        Captchas = 1 << 16,

        /// <summary>
        /// Blocks chat and support widgets.
        /// </summary>
        ChatAndSupport = 1 << 17,

        /// <summary>
        /// Blocks HubSpot scripts.
        /// </summary>
        Hubspot = 1 << 18,

        /// <summary>
        /// Blocks general tracking script patterns.
        /// </summary>
        HeuristicScriptPatterns = 1 << 19,

        /// <summary>
        /// Blocks real user monitoring services.
        /// </summary>
        RealUserMonitoring = 1 << 20,

        /// <summary>
        /// Composite masks; a change to a single flag's bit changes every mask built on it. The
        /// type is long, so bits up to 1 &lt;&lt; 62 are open.
        /// </summary>
        AllTracking = AnalyticsAndTagManagers | AdobeAnalytics | AdsAndRetargeting | BeaconsAndPixels | MarketingAutomation | HeatmapAndSession
                        | ABTesting,

        /// <summary>
        /// AllThirdParty leaves out Captchas, HeuristicScriptPatterns, Maps, Media, VideoEmbeds and
        /// Downloads.
        /// </summary>
        AllThirdParty = AllTracking | SocialMedia | ConsentAndCookies | IntelligenceAndFraud | ChatAndSupport | Hubspot | RealUserMonitoring,

        /// <summary>
        /// Default categories: everything except fonts and images.
        /// </summary>
        Default = Downloads | Media | VideoEmbeds | Maps | AnalyticsAndTagManagers | AdobeAnalytics | AdsAndRetargeting
                    | BeaconsAndPixels | MarketingAutomation | SocialMedia | HeatmapAndSession | ABTesting | ConsentAndCookies
                    | IntelligenceAndFraud | Captchas | ChatAndSupport | Hubspot | HeuristicScriptPatterns | RealUserMonitoring
    }
}
