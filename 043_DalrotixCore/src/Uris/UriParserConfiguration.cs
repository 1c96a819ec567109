using Dalrotix.Core.Chrome;

namespace Dalrotix.Core.Uris;

/// <summary>
/// Parser switches for which link kinds to extract. The viewport fields are the only ones that can
/// be set after construction, through UseAuditViewport.
/// </summary>
public sealed record UriParserConfiguration
{
    /// <summary>
    /// Includes IMG, LINK[CSS], SCRIPT
    /// </summary>
    public bool IncludeResources { get; init; }

    public bool IncludeCanonicals { get; init; }
    public bool IncludePagination { get; init; }
    public bool IncludeHreflang { get; init; }
    public bool IncludeAlternate { get; init; }
    public bool IncludeAmp { get; init; }
    public bool IncludeLazyLoadImages { get; set; }

    /// <summary>
    /// Defaults to the Desktop crawl viewport. Call UseAuditViewport when the audit renders as
    /// mobile.
    /// </summary>
    public int ViewportWidth { get; set; } = CrawlViewport.Desktop.Width;
    public double DevicePixelRatio { get; set; } = CrawlViewport.Desktop.DeviceScaleFactor;

    /// <summary>
    /// Sets the parser viewport to the size Chrome uses during an audit, so parsing resolves
    /// URLs the same way as the render instead of against the Desktop default.
    /// </summary>
    public UriParserConfiguration UseAuditViewport(bool isMobile)
    {
        // Changes this instance and returns it, so it can be chained right after an initializer.
        CrawlViewport.Metrics viewport = CrawlViewport.For(isMobile);
        ViewportWidth = viewport.Width;
        DevicePixelRatio = viewport.DeviceScaleFactor;
        return this;
    }

    /// <summary>
    /// Typically we do not want to follow internal links with a rel='nofollow' attribute, but some checks need this config on,
    /// which is why it is inverted.
    /// </summary>
    public bool FollowInternalNofollowLinks { get; init; }

    /// <summary>
    /// Typically we do not want to follow external links with a rel='nofollow' attribute, but some checks need this config on,
    /// which is why it is inverted.
    /// </summary>
    public bool FollowExternalNofollowLinks { get; init; }
}
