namespace Dalrotix.Core.Crawler.PageScheduler.Queries
{  
    /// <summary>
    /// Represents the data from a summary of all page scheduler statistics
    /// </summary>
    public struct PageScheduleStatisticsSummary
    {
        /// <summary>
        /// Totals across all page schedulers, with throughput as whole URLs per second.
        /// </summary>
        public int TotalScheduled { get; set; }

        public int TotalCrawled { get; set; }

        public int AvgUrlsPerSecond { get; set; }
    }
}
