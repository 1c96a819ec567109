using Dalrotix.Core.Crawler;

namespace Dalrotix.Core.Lighthouse.Capture
{
    /// <summary>
    /// Worst 5 s session window (1 s quiet-gap, 5 s cap) over layout shifts: a window starts with a shift,
    /// accumulates shifts that follow within the gap, and is bounded by the cap.
    /// </summary>
    public static class SessionWindowCls
    {
        internal const double GapMs = 1000;
        internal const double LimitMs = 5000;
        internal const double RecentInputWindowMs = 500;

        /// <summary>
        /// Whether the shift timeline is already ordered by start time; otherwise it is ordered locally.
        /// </summary>
        private static bool IsInStartOrder(IReadOnlyList<LayoutShiftPoint> timeline)
        {
            for (int i = 1; i < timeline.Count; i++)
            {
                if (timeline[i].StartTime < timeline[i - 1].StartTime)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Computes the CLS session-window (worst 5 s) value from the capture's shift timeline.</summary>
        public static double Compute(IReadOnlyList<LayoutShiftPoint> timeline)
        {
            ArgumentNullException.ThrowIfNull(timeline);
            IReadOnlyList<LayoutShiftPoint> ordered = IsInStartOrder(timeline)
                ? timeline
                : timeline.OrderBy(point => point.StartTime).ToList();

            bool awaitingInputFreeShift = false;
            double best = 0;
            double running = 0;
            double windowStart = double.NegativeInfinity;
            double lastShift = double.NegativeInfinity;

            foreach (LayoutShiftPoint point in ordered)
            {
                // Shifts that follow user input are skipped. The exception is input shifts in the
                // first 500 ms that come before any input-free shift.
                if (point.HadRecentInput)
                {
                    if (awaitingInputFreeShift || point.StartTime > RecentInputWindowMs)
                    {
                        continue;
                    }
                }
                else
                {
                    awaitingInputFreeShift = true;
                }

                // The window start begins at negative infinity, so the first counted shift always
                // opens a window.
                if (point.StartTime - windowStart > LimitMs || point.StartTime - lastShift > GapMs)
                {
                    windowStart = point.StartTime;
                    running = 0;
                }

                lastShift = point.StartTime;
                running += point.Value;
                best = Math.Max(best, running);
            }

            return best;
        }


        /// <summary>
        /// Swaps the fields. The page takes the worst-window score and ClsSum keeps the previous
        /// page total. Running it twice would swap them back.
        /// </summary>
        internal static void Apply(CrawledPage crawledPage)
        {
            if (crawledPage.PerformanceInsights is not { CumulativeLayoutShift: { } cls } performanceInsight)
            {
                return;
            }

            performanceInsight.ClsSum = crawledPage.CumulativeLayoutShift;
            crawledPage.CumulativeLayoutShift = cls;
        }
    }
}
