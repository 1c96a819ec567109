using System;

namespace Dalrotix.Configuration.Crawler
{
    /// <summary>
    /// Resource blocking categories used to control audit performance and data integrity.
    /// Categories can be combined using bitwise operations to enable multiple categories.
    /// </summary>
    [Flags]
    public enum ResourceBlockingCategory : long
    {
        /// <summary>
        /// None is zero so an empty selection blocks nothing; HasFlag(None) is always true, so test
        /// it by equality instead.
        /// </summary>
        None = 0,

        // Media and performance
        Downloads = 1L << 0,
        /// <summary>
        /// Each category is a distinct bit of a long, leaving room for 64 flags; adding one needs
        /// an unused shift.
        /// </summary>
        Media = 1L << 1,
        Fonts = 1L << 2,
        Images = 1L << 3,
        VideoEmbeds = 1L << 4,
        Maps = 1L << 5,

        // Analytics & Tracking
        AnalyticsAndTagManagers = 1L << 6,
        AdobeAnalytics = 1L << 7,
        AdsAndRetargeting = 1L << 8,
        BeaconsAndPixels = 1L << 9,
        MarketingAutomation = 1L << 10,
        SocialMedia = 1L << 11,
        HeatmapAndSession = 1L << 12,
        ABTesting = 1L << 13,

        // Privacy & Anti-Tracking
        ConsentAndCookies = 1L << 14,
        IntelligenceAndFraud = 1L << 15,
        Captchas = 1L << 16,

        // Chat & Customer Support
        ChatAndSupport = 1L << 17,
        Hubspot = 1L << 18,

        // Special Patterns
        HeuristicScriptPatterns = 1L << 19,

        // Real User Monitoring
        RealUserMonitoring = 1L << 20,

        // Compound values
        AllTracking = AnalyticsAndTagManagers | AdobeAnalytics | AdsAndRetargeting | BeaconsAndPixels |
                     MarketingAutomation | HeatmapAndSession | ABTesting,
        /// <summary>
        /// AllThirdParty omits Captchas and HeuristicScriptPatterns, which Default includes.
        /// </summary>
        AllThirdParty = AllTracking | SocialMedia | Hubspot | ChatAndSupport | ConsentAndCookies | IntelligenceAndFraud |
                       RealUserMonitoring,
        /// <summary>
        /// Default leaves out Fonts, Images, ABTesting's siblings aside, so fonts and images load
        /// unless chosen.
        /// </summary>
        Default = Downloads | Media | Maps | VideoEmbeds | AllTracking | SocialMedia | RealUserMonitoring | Captchas | ConsentAndCookies | IntelligenceAndFraud |
                  ChatAndSupport | Hubspot | HeuristicScriptPatterns
    }
}
