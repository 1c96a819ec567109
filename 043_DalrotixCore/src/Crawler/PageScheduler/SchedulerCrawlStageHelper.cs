/*
 * Computes depth ranges for scheduler stages as (min, max) tuples, either from a start depth or
 * from a stage.
 */
namespace Dalrotix.Core.Crawler.PageScheduler;

public static class SchedulerCrawlStageHelper
{
    /// <summary>
    /// Upper bound of the Web range, used when the start depth is 0 and for Web or unlisted stages.
    /// </summary>
    const int WebCrawlerMaxDepth = 499999999;

    /// <summary>
    /// A non-zero start depth gives a range one wide; for example, 7 gives (7, 8). A start of 0
    /// gives the full Web range, (0, 499999999).
    /// </summary>
    public static (int minDepth, int maxDepth) MinAnMaxDepthRange(int startCrawlDepth)
    {
        return startCrawlDepth != 0 ? (startCrawlDepth, startCrawlDepth + 1) : (0, WebCrawlerMaxDepth);
    }

    /// <summary>
    /// Non-Web stages get (stage minimum, minimum + 1) from SchedulerCrawlStageMinDepth, while Web
    /// gets (0, WebCrawlerMaxDepth).
    /// </summary>
    public static (int minDepth, int maxDepth) SchedulerCrawlStageDepthRange(SchedulerCrawlStage schedulerCrawlStage)
    {
        return schedulerCrawlStage != SchedulerCrawlStage.Web
            ? (SchedulerCrawlStageMinDepth(schedulerCrawlStage), SchedulerCrawlStageMinDepth(schedulerCrawlStage) + 1)
            : (0, SchedulerCrawlStageMaxDepth(schedulerCrawlStage));
    }

    /// <summary>
    /// Uses the same thresholds as GetMinCrawlDepth, with Web and undefined values at 0.
    /// </summary>
    public static int SchedulerCrawlStageMinDepth(SchedulerCrawlStage schedulerCrawlStage)
    {
        return schedulerCrawlStage switch
        {
            SchedulerCrawlStage.GoogleAnalytics => PageToCrawl.DefaultGoogleAnalyticsDepth,
            SchedulerCrawlStage.GoogleSearchConsole => PageToCrawl.DefaultGoogleSearchConsoleDepth,
            SchedulerCrawlStage.XmlSitemap => PageToCrawl.DefaultSitemapDepth,
            SchedulerCrawlStage.UrlList => PageToCrawl.DefaultUrlListDepth,
            _ => 0,
        };
    }

    /// <summary>
    /// Web and any unlisted value get WebCrawlerMaxDepth.
    /// </summary>
    public static int SchedulerCrawlStageMaxDepth(SchedulerCrawlStage schedulerCrawlStage)
    {
        return schedulerCrawlStage switch
        {
            SchedulerCrawlStage.GoogleAnalytics => 600000001,
            SchedulerCrawlStage.GoogleSearchConsole => 700000001,
            SchedulerCrawlStage.XmlSitemap => 500000001,
            SchedulerCrawlStage.UrlList => 900000001,
            _ => WebCrawlerMaxDepth,
        };
    }
}
