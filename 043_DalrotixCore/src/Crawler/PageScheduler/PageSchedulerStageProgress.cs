/*
 * Keeps the crawled, scheduled and remaining page counters for the current scheduler crawl stage,
 * so that several threads can increment or overwrite them. Reads use CompareExchange with 0 and 0,
 * which returns the current value atomically and changes nothing. Completion turns crawled over
 * scheduled into a whole percentage. SetSchedulerCrawlStage zeroes crawled and scheduled but keeps
 * remaining.
 */
using System;
using System.Threading;

namespace Dalrotix.Core.Crawler.PageScheduler
{
    public sealed class PageSchedulerStageProgress
    {
        int _crawled;
        int _scheduled;
        int _remaining;

        public SchedulerCrawlStage SchedulerCrawlStage { get; private set; }

        public int Scheduled => Interlocked.CompareExchange(ref _scheduled, 0, 0);

        public int Crawled => Interlocked.CompareExchange(ref _crawled, 0, 0);

        public int Remaining => Interlocked.CompareExchange(ref _remaining, 0, 0);

        public int Completion
        {
            get
            {
                var scheduled = Interlocked.CompareExchange(ref _scheduled, 0, 0);
                var crawled = Interlocked.CompareExchange(ref _crawled, 0, 0);

                if (scheduled == 0)
                {
                    return 0;
                }

                // The two counters are read one after the other, not as one snapshot. Decimal
                // division with AwayFromZero rounding gives 1 of 3 → 33.33 → 33, and 1 of 8 → 12.5
                // → 13.
                return (int)Math.Round(crawled / (decimal)scheduled * 100, 0, MidpointRounding.AwayFromZero);
            }
        }

        public void IncrementCrawled()
        {
            Interlocked.Increment(ref _crawled);
        }

        public void IncrementScheduled()
        {
            Interlocked.Increment(ref _scheduled);
        }

        public void SetCrawled(int count) => Interlocked.Exchange(ref _crawled, count);

        public void SetScheduled(int count) => Interlocked.Exchange(ref _scheduled, count);

        public void SetRemaining(int remaining) => Interlocked.Exchange(ref _remaining, remaining);

        /// <summary>
        /// Sets the current crawler page scheduler type that the progress is referring to.
        /// </summary>
        public void SetSchedulerCrawlStage(SchedulerCrawlStage schedulerCrawlStage)
        {
            SchedulerCrawlStage = schedulerCrawlStage;

            // Remaining is not reset here, so it keeps its last value until SetRemaining is
            // called.
            Interlocked.Exchange(ref _crawled, 0);
            Interlocked.Exchange(ref _scheduled, 0);
        }
    }
}
