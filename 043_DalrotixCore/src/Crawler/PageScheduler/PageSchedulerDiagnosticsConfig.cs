/*
 * Traces page scheduler runs through a single ActivitySource: PageSchedulerStarted opens an
 * internal activity, and the extension methods attach URL rate and count tags to it, using names
 * kept in the nested class.
 */
using System.Diagnostics;

namespace Dalrotix.Core.Crawler.PageScheduler;

public static class PageSchedulerDiagnosticsConfig
{
    public static readonly string SourceName = "page-scheduler";
    /// <summary>
    /// Not readonly, so reassigning it changes which source later activities come from.
    /// </summary>
    public static ActivitySource Source = new(SourceName);
    
    /// <summary>
    /// StartActivity returns null when nothing listens to this source, so callers must null-check
    /// the result before calling the Enrich extensions, which dereference the activity.
    /// </summary>
    public static Activity? PageSchedulerStarted() =>
        Source.StartActivity(PageSchedulerDiagnosticsNames.SchedulerStartedActivityName, ActivityKind.Internal);

    public static void EnrichUrlsPerSecond(this Activity activity, double urlsPerSecond) =>
        activity.SetTag(PageSchedulerDiagnosticsNames.UsersPerSecondTagName, urlsPerSecond);

    public static void EnrichCrawledUrls(this Activity activity, int count) =>
        activity.SetTag(PageSchedulerDiagnosticsNames.CrawledUrlsTagName, count);

    public static void EnrichScheduledUrls(this Activity activity, int count) =>
        activity.SetTag(PageSchedulerDiagnosticsNames.ScheduledUrlsTagName, count);
    
    public static class PageSchedulerDiagnosticsNames
    {
        public static readonly string SchedulerStartedActivityName = "Page Scheduler Started";
        public static readonly string SchedulerFinishedActivityName = "Page Scheduler Finished";

        public static readonly string UsersPerSecondTagName = "urls-per-second";
        public static readonly string CrawledUrlsTagName = "crawled-urls";
        public static readonly string ScheduledUrlsTagName = "scheduled-urls";
    }
}
