/*
 * Tallies crawled and scheduled pages, split into internal and external, plus summed
 * time-to-first-byte for each split, so callers can read totals and averages while worker threads
 * keep adding. Each Add or Increment bumps its split counter and then the combined counter, so the
 * combined total follows internal plus external. UpdateResetCounts records the current pass and
 * clears everything when the id exceeds 1.
 */
namespace Dalrotix.Core.Crawler.PageScheduler;

// needs to be thread-safe => primitive counters use Interlocked; composite time-to-first
// accumulators sit behind a per-field Lock.
public sealed class PageSchedulerLogger
{
    /// <summary>
    /// Writers change these through Interlocked and readers use CompareExchange. Interlocked
    /// arithmetic wraps to negative on int overflow.
    /// </summary>
    private volatile int _crawled;
    private volatile int _internalCrawled;
    private volatile int _externalCrawled;
    private volatile int _scheduled;
    private volatile int _internalScheduled;
    private volatile int _externalScheduled;

    private double _internalTotalTimeToFirstByte;
    private double _externalTotalTimeToFirstByte;

    private readonly Lock _externalTotalTimeToFirstLock = new();

    private readonly Lock _internalTotalTimeToFirstLock = new();

    public int Id { get; set; }

    public SchedulerCrawlStage SchedulerCrawlStage { get; private set; }

    /// <summary>
    /// CompareExchange with 0 as both value and comparand changes nothing, because it only writes 0
    /// where 0 already sits. It returns the current value as an atomic read.
    /// </summary>
    public int TotalCrawled => Interlocked.CompareExchange(ref _crawled, 0, 0);

    public int TotalInternalCrawled => Interlocked.CompareExchange(ref _internalCrawled, 0, 0);

    public int TotalExternalCrawled => Interlocked.CompareExchange(ref _externalCrawled, 0, 0);

    public int TotalScheduled => Interlocked.CompareExchange(ref _scheduled, 0, 0);

    public int TotalInternalScheduled => Interlocked.CompareExchange(ref _internalScheduled, 0, 0);

    public int TotalExternalScheduled => Interlocked.CompareExchange(ref _externalScheduled, 0, 0);

    public double InternalAvgTimeToFirstByte
    {
        get
        {
            // The count is read before the sum is taken under the lock, so with active writers the
            // two can come from slightly different moments.
            var count = Interlocked.CompareExchange(ref _internalCrawled, 0, 0);
            double totalTimeToFirstByte;
            using (_internalTotalTimeToFirstLock.EnterScope())
            {
                totalTimeToFirstByte = _internalTotalTimeToFirstByte;
            }

            // If either value is zero, the result is 0 and no division happens. For example, 4
            // internal pages with 2.0 summed give 0.5. The result is a per-page mean only if one
            // time is added for each page counted.
            return count != 0 && totalTimeToFirstByte != 0
                ? totalTimeToFirstByte / count
                : 0;
        }
    }

    /// <summary>
    /// Works like the internal average, using the external counter and lock.
    /// </summary>
    public double ExternalAvgTimeToFirstByte
    {
        get
        {
            var count = Interlocked.CompareExchange(ref _externalCrawled, 0, 0);
            double totalTimeToFirstByte;
            using (_externalTotalTimeToFirstLock.EnterScope())
            {
                totalTimeToFirstByte = _externalTotalTimeToFirstByte;
            }

            return count != 0 && totalTimeToFirstByte != 0
                ? totalTimeToFirstByte / count
                : 0;
        }
    }

    // Only resets when a non-initial stage is entered.
    public void UpdateResetCounts(int id, SchedulerCrawlStage schedulerCrawlStage)
    {
        Id = id;
        SchedulerCrawlStage = schedulerCrawlStage;

        // Ids of 1 or below only record the id and stage, and the existing counts carry over.
        if (id > 1)
        {
            Reset();
        }
    }

    /// <summary>
    /// Counts of zero or below are ignored, so this method cannot lower a total.
    /// </summary>
    public void AddInternalCrawled(int count)
    {
        if (count > 0)
        {
            Interlocked.Add(ref _internalCrawled, count);
            Interlocked.Add(ref _crawled, count);
        }
    }

    /// <summary>
    /// Unlike the Add form, this has no guard and always adds exactly one.
    /// </summary>
    public void IncrementInternalCrawled()
    {
        Interlocked.Increment(ref _internalCrawled);
        Interlocked.Increment(ref _crawled);
    }

    public void AddExternalCrawled(int count)
    {
        if (count > 0)
        {
            Interlocked.Add(ref _externalCrawled, count);
            Interlocked.Add(ref _crawled, count);
        }
    }

    public void IncrementExternalCrawled()
    {
        Interlocked.Increment(ref _externalCrawled);
        Interlocked.Increment(ref _crawled);
    }

    public void AddInternalScheduled(int count)
    {
        if (count > 0)
        {
            Interlocked.Add(ref _internalScheduled, count);
            Interlocked.Add(ref _scheduled, count);
        }
    }

    public void IncrementInternalScheduled()
    {
        Interlocked.Increment(ref _internalScheduled);
        Interlocked.Increment(ref _scheduled);
    }

    public void AddExternalScheduled(int count)
    {
        if (count > 0)
        {
            Interlocked.Add(ref _externalScheduled, count);
            Interlocked.Add(ref _scheduled, count);
        }
    }

    public void IncrementExternalScheduled()
    {
        Interlocked.Increment(ref _externalScheduled);
        Interlocked.Increment(ref _scheduled);
    }

    /// <summary>
    /// The time is summed as given and is not linked to the crawled counters. The average divides
    /// it by whatever count those hold.
    /// </summary>
    public void AddInternalTimeToFirstByte(double timeToFirstByte)
    {
        using (_internalTotalTimeToFirstLock.EnterScope())
        {
            _internalTotalTimeToFirstByte += timeToFirstByte;
        }
    }

    public void AddExternalTimeToFirstByte(double timeToFirstByte)
    {
        using (_externalTotalTimeToFirstLock.EnterScope())
        {
            _externalTotalTimeToFirstByte += timeToFirstByte;
        }
    }

    /// <summary>
    /// Fields are cleared one at a time rather than all at once, so a concurrent reader or writer
    /// may meet a mix of old and zeroed values.
    /// </summary>
    private void Reset()
    {
        Interlocked.Exchange(ref _crawled, 0);
        Interlocked.Exchange(ref _internalCrawled, 0);
        Interlocked.Exchange(ref _externalCrawled, 0);
        Interlocked.Exchange(ref _scheduled, 0);
        Interlocked.Exchange(ref _internalScheduled, 0);
        Interlocked.Exchange(ref _externalScheduled, 0);

        using (_internalTotalTimeToFirstLock.EnterScope())
        {
            _internalTotalTimeToFirstByte = 0;
        }

        using (_externalTotalTimeToFirstLock.EnterScope())
        {
            _externalTotalTimeToFirstByte = 0;
        }
    }
}
