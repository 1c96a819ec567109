namespace Dalrotix.Core.Chrome;

/// <summary>
/// The viewport we set for every visual Chrome load so the render is deterministic between runs.
/// Without an explicit viewport, Chrome inherits whatever the host display / headless default is, which
/// fluctuates between hosts.
/// </summary>
public static class CrawlViewport
{
    /// <summary>
    /// Height sentinel for work that needs the whole document rather than the visible viewport.
    /// </summary>
    public const int FullHeight = 9999;

    /// <summary>
    /// The metrics a crawl's chrome visual work targets: <see cref="Mobile"/> for a mobile crawl,
    /// otherwise <see cref="Desktop"/>.
    /// </summary>
    public static Metrics For(bool isMobile)
    {
        // A mobile crawl gets the phone metrics; every other crawl gets desktop, so callers never
        // receive a third shape.
        if (!isMobile)
        {
            return Desktop;
        }

        // Mobile pairs Mobile = true with a 1.75 scale factor, so a 412 CSS-pixel width renders
        // 721 device pixels wide.
        return Mobile;
    }

    /// <summary>
    /// Desktop metrics, used for a standard crawl.
    /// </summary>
    public static readonly Metrics Desktop = new(1350, 940, 1.0, false);

    /// <summary>
    /// A simulated 412×823 phone at a 1.75× device scale factor, used for a mobile crawl.
    /// </summary>
    public static readonly Metrics Mobile = new(412, 823, 1.75, true);

    /// <summary>
    /// Viewport size in CSS pixels, device scale factor and whether the viewport emulates a mobile device.
    /// </summary>
    public readonly record struct Metrics(int Width, int Height, double DeviceScaleFactor, bool Mobile);
}
