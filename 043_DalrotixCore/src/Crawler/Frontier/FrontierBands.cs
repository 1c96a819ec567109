using Dalrotix.Core.Crawler.PageScheduler;

namespace Dalrotix.Core.Crawler.Frontier;

/// <summary>
/// The nominal depth each crawl phase is floored at.
/// </summary>
public static class FrontierBands
{
    /// <summary>
    /// Band floors match the scheduler stage floors, plus a Mobile band with no scheduler stage.
    /// </summary>
    public const int Web = 0;
    public const int XmlSitemap = 500_000_000;
    public const int GoogleAnalytics = 600_000_000;
    public const int GoogleSearchConsole = 700_000_000;
    public const int Mobile = 800_000_000;
    public const int UrlList = 900_000_000;

    public static readonly int[] All =
    [
        Web,
        XmlSitemap,
        GoogleAnalytics,
        GoogleSearchConsole,
        Mobile,
        UrlList
    ];

    /// <summary>
    /// Checked from the highest floor down; 850000000 maps to Mobile, negative depths to Web.
    /// </summary>
    public static int FromDepth(int crawlDepth)
    {
        if (crawlDepth >= UrlList)
        {
            return UrlList;
        }

        if (crawlDepth >= Mobile)
        {
            return Mobile;
        }

        if (crawlDepth >= GoogleSearchConsole)
        {
            return GoogleSearchConsole;
        }

        if (crawlDepth >= GoogleAnalytics)
        {
            return GoogleAnalytics;
        }

        if (crawlDepth >= XmlSitemap)
        {
            return XmlSitemap;
        }

        return Web;
    }

    /// <summary>
    /// Resolves the band for a scheduler depth range whose start is either the web
    /// crawl floor or one of the phase floors.
    /// </summary>
    public static int FromDepthRange(int minDepth)
    {
        return FromDepth(minDepth);
    }
}
