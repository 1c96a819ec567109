using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Crawler.PageScheduler;

/// <summary>
/// Value 1 is unused; keep the explicit numbers rather than renumbering when members change.
/// </summary>
public enum PageSchedulerCacheType
{
	InMemory = 0,
	Sqlite = 2,
	FrontierSqlite = 3
}

public interface IPageScheduler
{
	PageSchedulerCacheType SchedulerCacheType { get; }

	int TotalUrlsCrawled { get; }

	int UrlsRemaining { get; }

	int TotalHtmlPagesCrawled { get; }

	int TotalHtmlPagesScheduled { get; }

	PageToCrawl GetPageToCrawl(int startCrawlDepth = 0);

	bool HasQueuedPages();

	bool HasMaxQueueLimitBeenReached();

	/// <summary>
	/// Records a Disallowed page through the write-once admission path. Returns <c>true</c>.
	/// When the Crawled log already has the hash the row is unchanged and the call returns
	/// <c>false</c>.
	/// </summary>
	bool TryRecordDisallowedPage(long uriHash, bool isInternal, UriSource source);

	bool IsExcluded(long uriHash);

	void Exclude(long uriHash);

	/// <summary>
	/// Returns bool, unlike Exclude, which returns void.
	/// </summary>
	bool RemoveFromExcluded(long uriHash);

	bool IsScheduled(long uriHash);

	/// <summary>
	/// Makes one call instead of IsExcluded followed by IsScheduled.
	/// </summary>
	bool IsExcludedOrScheduled(long uriHash);

	bool IsExcludedOrScheduled(PageToCrawl page);

	/// <summary>
	/// Plain scheduling, without the Crawled claim that AddAsScheduledAndCrawled makes.
	/// </summary>
	void AddAsScheduled(IEnumerable<PageToCrawl> pages);

	void AddAsScheduled(PageToCrawl page);

	/// <summary>
	/// Claims the hash as Crawled and records the page when this caller wins the claim.
	/// Returns <c>false</c> when another dispatcher already recorded the hash.
	/// </summary>
	bool AddAsScheduledAndCrawled(PageToCrawl page);

	/// <summary>
	/// Claims the hash as Crawled and records the page when this caller wins the claim. The
	/// <paramref name="alreadyRecorded"/> out-flag is how the caller tells an early (cancelled)
	/// exit from a real write; returns <c>false</c> when another dispatcher already recorded the
	/// hash.
	/// </summary>
	bool AddAsScheduledAndCrawled(PageToCrawl page, out bool alreadyRecorded);

	/// <summary>
	/// Claims <paramref name="uriHash"/> as Crawled when this caller wins the claim, with no
	/// crawled-log write. The internal flag is stored against the hash for a later persist.
	/// Returns <c>false</c> when another dispatcher already recorded the hash.
	/// </summary>
	bool AddAsScheduledAndCrawled(long uriHash, bool isInternal);
	/// <summary>
	/// The batch overload returns nothing, so callers cannot tell which pages lost the claim; use a
	/// single-page overload when that matters.
	/// </summary>
	void AddAsScheduledAndCrawled(IEnumerable<PageToCrawl> pages);

	void Clear();

	void SaveScheduledUrls();

	/// <summary>
	/// Bumps the crawled-page tally only — the claim itself is a Scheduled to Crawled transition
	/// made by AddAsScheduledAndCrawled, so the internal flag seeds here for the crawled-log
	/// insert.
	/// </summary>
	void IncrementCrawled(bool isInternal);

	void IncrementCrawled(CrawledPage page);

	void ClearExcludedUris();

	void AddCrawledTimeToFirstByte(bool isInternal, double timeToFirstByte);

	/// <summary>
	/// Stage values are spaced by ten; see SchedulerCrawlStage.
	/// </summary>
	void ResetSchedulerCrawlStage(SchedulerCrawlStage schedulerCrawlStage);
}
