/*
 * Maps crawl scheduler stages to integer codes, depth thresholds and schedule database file names,
 * and picks a stage from a page's crawl depth. GetCrawlerPageSchedulerTypeByCrawlDepth relies on
 * GetMinCrawlDepth, whose thresholds come from the PageToCrawl default depths. ToInt and ToEnum
 * convert stages to and from stored integers.
 */
namespace Dalrotix.Core.Crawler.PageScheduler;

public static class SchedulerCrawlStageExtensions
{
    /// <summary>
    /// File names returned by GetDatabaseName, one for each stage.
    /// </summary>
    public static readonly string UrllistScheduleDatabaseName = "list_uris.db";
    public static readonly string GscScheduleDatabaseName = "gsc_uris.db";
    public static readonly string GaScheduleDatabaseName = "ga_uris.db";
    public static readonly string SitemapScheduleDatabaseName = "sitemap_uris.db";
    public static readonly string WebsiteCrawlScheduleDatabaseName = "web_uris.db";

    /// <summary>
    /// Tests stages from UrlList down to XmlSitemap and returns the first whose minimum depth is at
    /// or below crawlDepth, so the order of these checks decides the result.
    /// </summary>
    public static SchedulerCrawlStage GetCrawlerPageSchedulerTypeByCrawlDepth(int crawlDepth)
    {
        if (crawlDepth >= SchedulerCrawlStage.UrlList.GetMinCrawlDepth())
        {
            return SchedulerCrawlStage.UrlList;
        }

        if (crawlDepth >= SchedulerCrawlStage.GoogleSearchConsole.GetMinCrawlDepth())
        {
            return SchedulerCrawlStage.GoogleSearchConsole;
        }

        if (crawlDepth >= SchedulerCrawlStage.GoogleAnalytics.GetMinCrawlDepth())
        {
            return SchedulerCrawlStage.GoogleAnalytics;
        }

        if (crawlDepth >= SchedulerCrawlStage.XmlSitemap.GetMinCrawlDepth())
        {
            return SchedulerCrawlStage.XmlSitemap;
        }

        // Depths below every checked threshold, including negative ones, fall back to Web.
        return SchedulerCrawlStage.Web;
    }

    /// <summary>
    /// Web and any undefined value map to 0; for example, GoogleSearchConsole gives 30.
    /// </summary>
    public static int ToInt(this SchedulerCrawlStage type)
    {
        return type switch
        {
            SchedulerCrawlStage.XmlSitemap => 10,
            SchedulerCrawlStage.GoogleAnalytics => 20,
            SchedulerCrawlStage.GoogleSearchConsole => 30,
            SchedulerCrawlStage.UrlList => 40,
            _ => 0
        };
    }

    /// <summary>
    /// Inverse of ToInt: 30 gives GoogleSearchConsole, while 0, 25 or any other unlisted code gives
    /// Web, so all five named stages round-trip through ToInt and back.
    /// </summary>
    public static SchedulerCrawlStage ToEnum(int schedulerCrawlStage)
    {
        return schedulerCrawlStage switch
        {
            10 => SchedulerCrawlStage.XmlSitemap,
            20 => SchedulerCrawlStage.GoogleAnalytics,
            30 => SchedulerCrawlStage.GoogleSearchConsole,
            40 => SchedulerCrawlStage.UrlList,
            _ => SchedulerCrawlStage.Web
        };
    }

    /// <summary>
    /// Web starts at depth 0, and undefined values also give 0.
    /// </summary>
    public static int GetMinCrawlDepth(this SchedulerCrawlStage type)
    {
        return type switch
        {
            SchedulerCrawlStage.Web => 0,
            SchedulerCrawlStage.XmlSitemap => PageToCrawl.DefaultSitemapDepth,
            SchedulerCrawlStage.GoogleAnalytics => PageToCrawl.DefaultGoogleAnalyticsDepth,
            SchedulerCrawlStage.GoogleSearchConsole => PageToCrawl.DefaultGoogleSearchConsoleDepth,
            SchedulerCrawlStage.UrlList => PageToCrawl.DefaultUrlListDepth,
            _ => 0,
        };
    }

    /// <summary>
    /// Undefined values give 0 rather than a bound.
    /// </summary>
    public static int GetMaxCrawlDepth(this SchedulerCrawlStage type)
    {
        return type switch
        {
            SchedulerCrawlStage.Web => 500000000,
            SchedulerCrawlStage.XmlSitemap => 600000000,
            SchedulerCrawlStage.GoogleAnalytics => 700000000,
            SchedulerCrawlStage.GoogleSearchConsole => 900000000,
            SchedulerCrawlStage.UrlList => 1000000000,
            _ => 0,
        };
    }

    /// <summary>
    /// Web and any undefined value share the website crawl database.
    /// </summary>
    public static string GetDatabaseName(this SchedulerCrawlStage type)
    {
        return type switch
        {
            SchedulerCrawlStage.XmlSitemap => SitemapScheduleDatabaseName,
            SchedulerCrawlStage.GoogleAnalytics => GaScheduleDatabaseName,
            SchedulerCrawlStage.GoogleSearchConsole => GscScheduleDatabaseName,
            SchedulerCrawlStage.UrlList => UrllistScheduleDatabaseName,
            _ => WebsiteCrawlScheduleDatabaseName,
        };
    }
}
