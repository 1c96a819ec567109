using System;

namespace Dalrotix.Configuration.Crawler
{
    /// <summary>
    /// User-configurable settings for blocking resources during crawl.
    /// </summary>
    public sealed class ResourceBlockingSettings
    {
        /// <summary>
        /// Categories enabled for resource blocking.
        /// </summary>
        public ResourceBlockingCategory EnabledCategories { get; set; } = ResourceBlockingCategory.Default;

        /// <summary>
        /// Domains blocked explicitly by the user.
        /// </summary>
        public string[] CustomBlockedDomains { get; set; } = Array.Empty<string>();

        /// <summary>
        /// URL wildcard patterns blocked explicitly by the user.
        /// </summary>
        public string[] CustomBlockedUrlPatterns { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Domains always allowed, overriding matching block categories.
        /// </summary>
        public string[] CustomAllowedDomains { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Creates resource blocking settings from the legacy third-party blocking flag.
        /// </summary>
        /// <param name="blockThirdParty">Legacy flag value.</param>
        /// <returns>New resource blocking settings.</returns>
        public static ResourceBlockingSettings FromLegacySettings(bool blockThirdParty)
        {
            // Starts from the Default categories.
            var settings = new ResourceBlockingSettings();

            // When the legacy flag is off, only downloads stay blocked; when it is on, Default is
            // kept as is.
            if (!blockThirdParty)
            {
                settings.EnabledCategories = ResourceBlockingCategory.Downloads;
            }

            return settings;
        }
    }
}
