using System;

namespace Dalrotix.Configuration.Crawler;

/// <summary>
/// Settings relating to blocking resource types based on category.
/// </summary>
public sealed class ResourceBlockingSettings
{
    /// <summary>
    /// Gets or sets which resource categories should be blocked.
    /// </summary>
    public ResourceBlockingCategory EnabledCategories { get; set; } = ResourceBlockingCategory.Default;

    /// <summary>
    /// Gets or sets additional domains that should always be blocked.
    /// </summary>
    public string[] CustomBlockedDomains { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Gets or sets custom URL patterns that should always be blocked.
    /// </summary>
    public string[] CustomBlockedUrlPatterns { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Gets or sets domains that should always be allowed.
    /// </summary>
    public string[] CustomAllowedDomains { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Converts a legacy BlockThirdParty boolean preference into a category selection.
    /// </summary>
    public static ResourceBlockingSettings FromLegacySettings(bool blockThirdParty)
    {
        // True keeps the full default set; false still blocks downloads rather than nothing.
        var categories = ResourceBlockingCategory.Default;

        if (!blockThirdParty)
        {
            categories = ResourceBlockingCategory.Downloads;
        }

        // Custom domain and pattern lists stay empty, since the old preference carried none.
        return new ResourceBlockingSettings
        {
            EnabledCategories = categories
        };
    }
}
