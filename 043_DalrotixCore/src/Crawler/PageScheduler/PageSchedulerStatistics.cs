using System;

namespace Dalrotix.Core.Crawler.PageScheduler
{  
    /// <summary>
    /// A summary of statistics for a given page scheduler
    /// </summary>
    public sealed class PageSchedulerStatistics
    {
        /// <summary>
        /// Plain data holder; the stage is kept as its integer code, convertible with
        /// SchedulerCrawlStageExtensions.ToEnum.
        /// </summary>
        public int Id { get; set; }

        public int SchedulerCrawlStage { get; set; }

        public int Crawled { get; set; }

        public int Remaining { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public TimeSpan TotalTime { get; set; }
    }
}
