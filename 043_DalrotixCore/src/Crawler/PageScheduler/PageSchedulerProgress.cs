/*
 * Tracks four overall progress counts: crawled and scheduled pages, plus their HTML-only subsets.
 * Each count is read or changed from any thread through single atomic operations.
 */
namespace Dalrotix.Core.Crawler.PageScheduler;

// needs to be thread-safe => Interlocked over CompareExchange(ref field, 0, 0) for the reads
// and Increment/Exchange for the writes.
public sealed class PageSchedulerProgress
{
    private int _crawled;
    private int _scheduled;
    private int _htmlPagesCrawled;
    private int _htmlPagesScheduled;

    /// <summary>
    /// CompareExchange(ref field, 0, 0) returns the current value and at most writes 0 back over a
    /// 0. It therefore acts as a fenced read.
    /// </summary>
    public int TotalScheduled => Interlocked.CompareExchange(ref _scheduled, 0, 0);

    public int TotalCrawled => Interlocked.CompareExchange(ref _crawled, 0, 0);

    public int TotalHtmlPagesCrawled => Interlocked.CompareExchange(ref _htmlPagesCrawled, 0, 0);

    public int TotalHtmlPagesScheduled => Interlocked.CompareExchange(ref _htmlPagesScheduled, 0, 0);

    public void IncrementCrawled()
    {
        Interlocked.Increment(ref _crawled);
    }

    public void IncrementScheduled()
    {
        Interlocked.Increment(ref _scheduled);
    }

    public void IncrementHtmlPagesScheduled()
    {
        Interlocked.Increment(ref _htmlPagesScheduled);
    }

    public void IncrementHtmlPagesCrawled()
    {
        Interlocked.Increment(ref _htmlPagesCrawled);
    }

    /// <summary>
    /// The Set methods overwrite a counter outright, replacing whatever increments had accumulated.
    /// Values are stored as given, including negatives.
    /// </summary>
    public void SetCrawled(int count)
    {
        Interlocked.Exchange(ref _crawled, count);
    }

    public void SetHtmlPagesScheduled(int count)
    {
        Interlocked.Exchange(ref _htmlPagesScheduled, count);
    }

    public void SetHtmlPagesCrawled(int count)
    {
        Interlocked.Exchange(ref _htmlPagesCrawled, count);
    }

    public void SetScheduled(int count)
    {
        Interlocked.Exchange(ref _scheduled, count);
    }

    /// <summary>
    /// Clears the four counters one after another, with no lock tying the four steps together.
    /// </summary>
    public void Reset()
    {
        Interlocked.Exchange(ref _crawled, 0);
        Interlocked.Exchange(ref _scheduled, 0);
        Interlocked.Exchange(ref _htmlPagesCrawled, 0);
        Interlocked.Exchange(ref _htmlPagesScheduled, 0);
    }
}
