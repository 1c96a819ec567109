using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Core.ObjectPooling;

namespace Dalrotix.Core.Crawler;

/// <summary>
/// Live crawl state for display: outcome totals, speed, completion, and the rows shown on screen.
/// Rows are pooled CrawledLogItem instances. Every row change happens under _rowsLock and sets
/// _itemsDirty, so that Items rebuilds its copy lazily.
/// </summary>
public sealed class CrawledLog
{
	public System.Collections.Concurrent.ConcurrentQueue<Dalrotix.Core.Crawler.CrawledLogItem> _queuedItems;
	public System.Collections.Concurrent.ConcurrentDictionary<string, Dalrotix.Core.Crawler.CrawledLogItem> _pagesToCrawl;

	private readonly System.Threading.Lock _syncLogLock = new();
	private readonly System.Threading.Lock _rowsLock = new();

	public const int MaxRecentRows = 35;

	private System.Collections.Concurrent.ConcurrentDictionary<string, Dalrotix.Core.Crawler.CrawledLogItem> _workStateRows;

	private volatile bool _itemsDirty;
	private System.Collections.Generic.List<Dalrotix.Core.Crawler.CrawledLogItem> _items = new();

	public System.Collections.Generic.List<Dalrotix.Core.Crawler.CrawledLogItem> Items
	{
		get
		{
			// The unlocked check is only a fast path. RebuildItems checks the flag again under the
			// rows lock.
			if (_itemsDirty)
			{
				RebuildItems();
			}

			return _items;
		}
		set
		{
			lock (_rowsLock)
			{
				// A null list becomes an empty list, so readers of Items never get null from this
				// setter.
				_items = value ?? new();
				_itemsDirty = false;
			}
		}
	}

	private int _waitingToRetryCount = -1;

	/// <summary>
	///     Number of rows currently in the work state "Waiting" - rows paced per host, waiting for
	///     their next attempt window. The count is set by the caller through SetWaitingToRetryCount;
	///     while no count is set (-1), it falls back to a one-off scan of the rows.
	///
	///     Read/written with Volatile semantics: InitCollections resets the count.
	/// </summary>
	public int WaitingToRetryCount
	{
		get
		{
			var cached = System.Threading.Volatile.Read(ref _waitingToRetryCount);

			// A negative cached value means no count has been set, so the Waiting rows are counted
			// on every read.
			return cached >= 0 ? cached : CountWaitingRows();
		}
		// Any negative value is stored as -1, the single "not set" marker.
		set => System.Threading.Volatile.Write(ref _waitingToRetryCount, value < 0 ? -1 : value);
	}

	public System.Collections.Generic.List<string> PagesToCrawl { get; set; }
	private volatile string _log;

	public string Log
	{
		get
		{
			lock (_syncLogLock)
			{
				return this._log;
			}
		}
		set
		{
			lock (_syncLogLock)
			{
				this._log = value;
			}
		}
	}

	private volatile int _lastCrawledCount;
	private volatile int _lastHtmlPagesCrawledCount;

	private volatile int _completion;
	private volatile int _scheduled;
	private volatile int _crawledCount;
	private volatile int _disallowCount;
	private volatile int _errorCount;
	private volatile int _forbiddenCount;
	private volatile int _notFoundCount;
	private volatile int _redirectCount;
	private volatile int _successCount;
	private volatile int _timedOutCount;

	private volatile int _htmlPagesCrawled;
	private volatile int _htmlPagesQueued;
	private volatile int _htmlPagesTotal;

	public int CrawlCount
	{
		get { return System.Threading.Interlocked.CompareExchange(ref _crawledCount, 0, 0); }
		set { System.Threading.Interlocked.Exchange(ref _crawledCount, value); }
	}

	public int DisallowCount => System.Threading.Interlocked.CompareExchange(ref _disallowCount, 0, 0);
	public int HtmlPagesCrawled => System.Threading.Interlocked.CompareExchange(ref _htmlPagesCrawled, 0, 0);
	public int HtmlPagesQueued => System.Threading.Interlocked.CompareExchange(ref _htmlPagesQueued, 0, 0);
	public int HtmlPagesTotal => System.Threading.Interlocked.CompareExchange(ref _htmlPagesTotal, 0, 0);
	public int ErrorCount => System.Threading.Interlocked.CompareExchange(ref _errorCount, 0, 0);
	public int ForbiddenCount => System.Threading.Interlocked.CompareExchange(ref _forbiddenCount, 0, 0);
	public int NotFoundCount => System.Threading.Interlocked.CompareExchange(ref _notFoundCount, 0, 0);
	public int RedirectCount => System.Threading.Interlocked.CompareExchange(ref _redirectCount, 0, 0);
	public int SuccessCount => System.Threading.Interlocked.CompareExchange(ref _successCount, 0, 0);
	public int TimedOutCount => System.Threading.Interlocked.CompareExchange(ref _timedOutCount, 0, 0);

	public bool MaxCrawlDepthReached => this._maxCrawlDepthReached;

	private volatile int _currentCrawlDepth;

	public int CurrentCrawlDepth =>
		System.Threading.Interlocked.CompareExchange(ref _currentCrawlDepth, 0, 0);

	private volatile bool _maxCrawlDepthReached;

	public int Scheduled
	{
		get
		{
			var val = System.Threading.Interlocked.CompareExchange(ref _scheduled, 0, 0);

			// The field can go below zero; Finish, for example, stores Total - Processed. Readers
			// see 0 instead.
			return val < 0 ? 0 : val;
		}
		set { System.Threading.Interlocked.Exchange(ref _scheduled, value); }
	}

	public decimal Completion
	{
		get { return System.Threading.Interlocked.CompareExchange(ref _completion, 0, 0); }
		set
		{
			// Zero and negative values are ignored, so the last positive completion stays in
			// place.
			if (value > 0)
			{
				// Rounded to a whole percent. For example, 42.5 becomes 43 and 42.4 becomes 42.
				var val = (int)System.Math.Round(value, 0, System.MidpointRounding.AwayFromZero);
				System.Threading.Interlocked.Exchange(ref _completion, val);
			}
		}
	}

	private decimal _urlsPerSecond;

	public decimal UrlsPerSecond
	{
		get { return _urlsPerSecond; }
		set
		{
			// Only a positive rate replaces the stored one, so an interval with no progress keeps
			// the last rate shown.
			if (value > 0)
			{
				// For example, 3.456 is stored as 3.46.
				_urlsPerSecond = System.Math.Round(value, 2, System.MidpointRounding.AwayFromZero);
			}
		}
	}

	private volatile int _averageTimeToFirstByte;
	public int AverageTimeToFirstByte
	{
		get { return _averageTimeToFirstByte; }
		set { System.Threading.Interlocked.Exchange(ref _averageTimeToFirstByte, value); }
	}

	private volatile int _maxUrlsPerSecond;

	public int MaxUrlsPerSecond
	{
		get { return _maxUrlsPerSecond; }
		set { System.Threading.Interlocked.Exchange(ref _maxUrlsPerSecond, value); }
	}

	public PageScheduler.SchedulerCrawlStage SchedulerCrawlStage { get; set; }

	public CrawledLog() : this(5)
	{
	}

	public CrawledLog(int maxUrlsPerSecond)
	{
		this.MaxUrlsPerSecond = maxUrlsPerSecond;
	}


	public void InitCollections()
	{
		_queuedItems = new ConcurrentQueue<CrawledLogItem>();
		Items = new();

		this.PagesToCrawl = new();
		// Processing rows match URLs ignoring case. Work-state rows are keyed by logical key with
		// exact comparison, and TryRemoveWorkStateRowByUrlLocked scans them by URL ignoring case.
		_pagesToCrawl = new ConcurrentDictionary<string, CrawledLogItem>(System.StringComparer.OrdinalIgnoreCase);
		_workStateRows = new ConcurrentDictionary<string, CrawledLogItem>(System.StringComparer.Ordinal);
		// This resets the cached Waiting count, so reads fall back to scanning until the caller
		// sets a count again.
		_waitingToRetryCount = -1;
	}

	public void SyncCrawlCount()
	{
		// Rebuilds the crawled total as the sum of all outcome counters. Retrying and Found rows
		// add to no counter, so they are not part of this total.
		var val = System.Threading.Interlocked.CompareExchange(ref _disallowCount, 0, 0)
		          + System.Threading.Interlocked.CompareExchange(ref _redirectCount, 0, 0)
		          + System.Threading.Interlocked.CompareExchange(ref _errorCount, 0, 0)
		          + System.Threading.Interlocked.CompareExchange(ref _successCount, 0, 0)
		          + System.Threading.Interlocked.CompareExchange(ref _forbiddenCount, 0, 0)
		          + System.Threading.Interlocked.CompareExchange(ref _notFoundCount, 0, 0)
		          + System.Threading.Interlocked.CompareExchange(ref _timedOutCount, 0, 0);
		System.Threading.Interlocked.Exchange(ref _crawledCount, val);
	}

	[System.Diagnostics.CodeAnalysis.SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code",
		Justification = "Not as simple as it seems!")]
	internal void SetUrlsPerSecond(decimal urlsPerSecond)
	{
		if (urlsPerSecond < 0)
		{
			UrlsPerSecond = MaxUrlsPerSecond;
		}
		else
		{
			// Because of how the method is called, it's actually possible for this to be TRUE - hence "Dead Code"
			UrlsPerSecond = System.Math.Round(
				urlsPerSecond > MaxUrlsPerSecond ? this.MaxUrlsPerSecond : urlsPerSecond, 2,
				System.MidpointRounding.AwayFromZero);
		}
	}

	internal void SetHtmlUrlsPerSecond(long seconds)
	{
		var currentNumber = System.Threading.Interlocked.CompareExchange(ref _htmlPagesCrawled, 0, 0);
		var previousNumber = System.Threading.Interlocked.CompareExchange(ref _lastHtmlPagesCrawledCount, 0, 0);

		// With no progress since the last call, neither the rate nor the baseline changes. This
		// also avoids a division by zero when seconds is 0.
		if (previousNumber == currentNumber)
		{
			return;
		}

		decimal result = 0;
		var difference = currentNumber - previousNumber;

		// Important to update this here so we get a reset after the crawl.
		System.Threading.Interlocked.Exchange(ref _lastHtmlPagesCrawledCount, currentNumber);

		// Example: 240 pages crawled over 60 seconds gives 4.00 pages per second. If seconds is 0
		// and the counts differ, this divides by zero.
		var urlsPerSecond = difference / (decimal)seconds;

		if (urlsPerSecond > 0)
		{
			result = System.Math.Round(urlsPerSecond, 2, System.MidpointRounding.AwayFromZero);
		}

		// result is never set below zero, so this branch runs only if the code above changes.
		if (result < 0)
		{
			// This seems like an odd thing to do, but the request retry count on the RateLimiter gets reset
			// at 10 minutes with no requests that are still being retried, which can cause the rate limiter number
			// to drop but the actual crawl rate to be fine.
			UrlsPerSecond = this.MaxUrlsPerSecond;
			return;
		}

		UrlsPerSecond = result;
	}

	internal void SetUrlsPerSecond(long seconds)
	{
		var currentNumber = System.Threading.Interlocked.CompareExchange(ref _crawledCount, 0, 0);
		var previousNumber = System.Threading.Interlocked.CompareExchange(ref _lastCrawledCount, 0, 0);

		if (previousNumber == currentNumber)
		{
			return;
		}

		decimal result = 0;
		var difference = currentNumber - previousNumber;

		// Important to update this here so we get a reset after the crawl.
		System.Threading.Interlocked.Exchange(ref _lastCrawledCount, currentNumber);

		var urlsPerSecond = difference / (decimal)seconds;

		if (urlsPerSecond > 0)
		{
			result = System.Math.Round(urlsPerSecond, 2, System.MidpointRounding.AwayFromZero);
		}

		if (result < 0)
		{
			// This seems like an odd thing to do, but the request retry count on the RateLimiter gets reset
			// at 10 minutes with no requests that are still being retried, which can cause the rate limiter number
			// to drop but the actual crawl rate to be fine.
			UrlsPerSecond = this.MaxUrlsPerSecond;
			return;
		}

		UrlsPerSecond = result;
	}

	public void AddDisallowedToLog(CrawledLogItem item)
	{
		// A disallowed URL is counted but adds no visible row.
		System.Threading.Interlocked.Increment(ref _disallowCount);
		System.Threading.Interlocked.Increment(ref _crawledCount);
	}

	public void AddTimedOutToLog(CrawledLogItem item)
	{
		this.AddCrawledLogItem(item);
		System.Threading.Interlocked.Increment(ref _timedOutCount);
		System.Threading.Interlocked.Increment(ref _crawledCount);
	}

	public void AddErrorToLog(CrawledLogItem item)
	{
		this.AddCrawledLogItem(item);
		System.Threading.Interlocked.Increment(ref _errorCount);
		System.Threading.Interlocked.Increment(ref _crawledCount);
	}

	public void AddRetryingToLog(CrawledLogItem item)
	{
		this.AddCrawledLogItem(item);
	}

	public void AddForbiddenToLog(CrawledLogItem item)
	{
		this.AddCrawledLogItem(item);
		System.Threading.Interlocked.Increment(ref _forbiddenCount);
		System.Threading.Interlocked.Increment(ref _crawledCount);
	}

	public void AddFoundToLog(CrawledLogItem item)
	{
		this.AddCrawledLogItem(item);
	}


	public void AddNotFoundToLog(CrawledLogItem item)
	{
		this.AddCrawledLogItem(item);
		System.Threading.Interlocked.Increment(ref _notFoundCount);
		System.Threading.Interlocked.Increment(ref _crawledCount);
	}

	public void AddRedirectToLog(CrawledLogItem item)
	{
		this.AddCrawledLogItem(item);
		System.Threading.Interlocked.Increment(ref _redirectCount);
		System.Threading.Interlocked.Increment(ref _crawledCount);
	}

	public void AddSuccessToLog(CrawledLogItem item)
	{
		this.AddCrawledLogItem(item);
		System.Threading.Interlocked.Increment(ref _successCount);
		System.Threading.Interlocked.Increment(ref _crawledCount);
	}

	public void Init(Dalrotix.Core.Crawler.Queries.CrawlCounts crawlCounts)
	{
		this.InitCollections();

		// These are plain field writes, not Interlocked ones. Init is meant to run before workers
		// start updating the counters.
		this._disallowCount = crawlCounts.Disallowed;
		this._redirectCount = crawlCounts.Redirect;
		this._errorCount = crawlCounts.Error;
		this._successCount = crawlCounts.Success;
		this._forbiddenCount = crawlCounts.Forbidden;
		this._notFoundCount = crawlCounts.NotFound;
		this._timedOutCount = crawlCounts.Timeout;

		this._crawledCount = crawlCounts.Crawled;
		this._scheduled = crawlCounts.Remaining;
		// Setting the baseline to the restored total means the first rate sample counts only new
		// progress, not the whole resumed crawl.
		this._lastCrawledCount = crawlCounts.Crawled;

		this._lastHtmlPagesCrawledCount = crawlCounts.HtmlPagesCrawled;
		this.UpdateHtmlPageNumbers(crawlCounts.HtmlPagesCrawled, crawlCounts.HtmlPagesScheduled);

		this.Items = crawlCounts.Items;
	}

	private void UpdateHtmlPageNumbers(int htmlPagesCrawled, int htmlPagesScheduled)
	{
		System.Threading.Interlocked.Exchange(ref _htmlPagesCrawled, htmlPagesCrawled);

		// Example: 50 scheduled and 30 crawled gives 20 queued. A negative difference is stored as
		// 0.
		var queued = htmlPagesScheduled - htmlPagesCrawled;
		System.Threading.Interlocked.Exchange(ref _htmlPagesQueued, queued < 0 ? 0 : queued);
		System.Threading.Interlocked.Exchange(ref _htmlPagesTotal, htmlPagesScheduled);

		// Sometimes this doesn't wait for the take save... so just double check
		if (System.Threading.Interlocked.CompareExchange(ref _htmlPagesQueued, 0, 0) < 0)
		{
			System.Threading.Interlocked.Exchange(ref _htmlPagesQueued, 0);
		}
	}


	public void UpdateCounts(Processing.ProcessStatistics statistics,
		Crawler.PageScheduler.IPageScheduler processScheduler,
		bool maxCrawlDepthReached)
	{
		this._maxCrawlDepthReached = maxCrawlDepthReached;

		this.UpdateHtmlPageNumbers(processScheduler.TotalHtmlPagesCrawled, processScheduler.TotalHtmlPagesScheduled);

		this.CrawlCount = processScheduler.TotalUrlsCrawled;
		this.Scheduled = processScheduler.UrlsRemaining;
		// A completion of zero is shown as 1, because the Completion setter ignores non-positive
		// values.
		this.Completion = statistics.Completion == 0 ? 1 : statistics.Completion;
	}

	internal void Finish(Processing.ProcessStatistics statistics)
	{
		this.CrawlCount = statistics.Processed;
		// Can be negative when Processed is greater than Total; the Scheduled getter then reads 0.
		this.Scheduled = statistics.Total - statistics.Processed;
		this.Completion = 100;
	}

	/// <summary>
	///     Adds an item to the log that is not yet crawled (i.e. the "queued" items).
	/// </summary>
	/// <param name="item"></param>
	internal void AddQueuedItem(CrawledLogItem item)
	{
		lock (_rowsLock)
		{
			// This adds to the same bounded queue without trimming it, so the queue can stay above
			// MaxRecentRows until the next AddCrawledLogItem call.
			this._queuedItems.Enqueue(item);
			_itemsDirty = true;
		}
	}

	private void AddCrawledLogItem(CrawledLogItem item)
	{
		// Script URLs get no row, and the current depth is not updated for them. Their processing
		// row is removed in RemoveProcessingItem.
		if (item.Source == Uris.UriSource.Script)
		{
			return;
		}

		System.Threading.Interlocked.Exchange(ref _currentCrawlDepth, item.Depth);

		lock (_rowsLock)
		{
			// The worker's own processing row and the work-state row for the same URL, if one is
			// pending, are removed here; carrying what the work-state row knew into this row keeps
			// one row per URL and the "Attempt N".
			if (this._pagesToCrawl.TryRemove(item.Url, out var itemToRemove) && itemToRemove != null)
			{
				Dalrotix.Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Return(itemToRemove);
			}

			CrawledLogItem attemptRow = null;
			if (this.TryRemoveWorkStateRowByUrlLocked(item.Url, out attemptRow) && attemptRow != null)
			{
				item.LogicalKey ??= attemptRow.LogicalKey;
				// Zero means the worker did not set an attempt number, so the work-state row's
				// number is used.
				if (item.AttemptNumber == 0)
				{
					item.AttemptNumber = attemptRow.AttemptNumber;
				}

				item.PreviousHttpStatus ??= attemptRow.PreviousHttpStatus;
				// Only a terminal work-state row (WorkState null) passes its reason on. A pending
				// row's Waiting reason does not describe the final outcome.
				if (attemptRow.WorkState == null)
				{
					item.WaitingReason ??= attemptRow.WaitingReason;
				}

				Dalrotix.Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Return(attemptRow);
			}

			// The URL's final outcome enters the public queue: clear every work-state marker,
			// originals included, so a reused pooled instance can never re-enter its rate-limit
			// cohort or the probe dictionary, and its ToString model suppresses WorkState.
			item.WorkState = null;
			item.IsActiveProbe = false;

			this._queuedItems.Enqueue(item);

			// Trims from the oldest end to MaxRecentRows (35), returning each dropped row to the
			// pool.
			while (this._queuedItems.Count > CrawledLog.MaxRecentRows)
			{
				if (this._queuedItems.TryDequeue(out var itemToReturn) && itemToReturn != null)
				{
					Dalrotix.Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Return(itemToReturn);
				}
			}

			_itemsDirty = true;
		}
	}


	public void AddProcessingItem(PageToCrawl pageToCrawl)
	{
		if (string.IsNullOrEmpty(pageToCrawl?.Url))
		{
			return;
		}

		lock (_rowsLock)
		{
			// The work-state row already shows this URL, so a processing row would display it
			// twice.
			if (this.HasWorkStateRowForUrlLocked(pageToCrawl.Url))
			{
				return;
			}

			var newItem = Dalrotix.Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Get();
			newItem.ContentType = "Unknown";
			newItem.IndexableStatus = "Unknown";
			newItem.RequestTime = "--";
			newItem.Depth = pageToCrawl.CrawlDepth;
			newItem.Status = "Processing";
			newItem.WorkState = "Processing";
			newItem.Url = pageToCrawl.Url;

			// A row for this URL already exists, ignoring case. The new row goes back to the pool
			// and the existing one stays.
			if (!this._pagesToCrawl.TryAdd(pageToCrawl.Url, newItem))
			{
				Dalrotix.Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Return(newItem);
				return;
			}

			_itemsDirty = true;
		}
	}


	public void RemoveProcessingItem(PageToCrawl pageToCrawl)
	{
		// A script's processing row is removed here rather than via AddCrawledLogItem, whose
		// early return for scripts would never clean up its entry.
		if (string.IsNullOrEmpty(pageToCrawl?.Url))
		{
			return;
		}

		lock (_rowsLock)
		{
			if (this._pagesToCrawl.TryRemove(pageToCrawl.Url, out var itemToRemove) && itemToRemove != null)
			{
				Dalrotix.Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Return(itemToRemove);
				_itemsDirty = true;
			}
		}
	}


	/// <summary>
	///     Returns every processing row to the pool and empties the dictionary.
	/// </summary>
	public void ClearProcessing()
	{
		lock (_rowsLock)
		{
			foreach (var row in this._pagesToCrawl.Values)
			{
				Dalrotix.Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Return(row);
			}

			this._pagesToCrawl.Clear();
			_itemsDirty = true;
		}
	}

	/// <summary>
	///     Applies the per-URL work state published by the rate-limit status service to its
	///     single reusable log row: an idle/complete URL never adds a second row.
	///     Guarded per logical key against an older revision overwriting a row that already
	///     carries a newer one.
	/// </summary>
	public bool UpsertWorkState(RateLimiting.RateLimitAttemptStateChanged change)
	{
		// Before InitCollections the work-state dictionary is null, and changes are ignored.
		if (change == null || string.IsNullOrEmpty(change.Url) || this._workStateRows == null)
		{
			return false;
		}

		// Script URLs are never crawled for real, hence never logged (AddCrawledLogItem skips
		// them); a work-state row for one would never be resolved or removed.
		if (change.Source == Uris.UriSource.Script)
		{
			return false;
		}

		lock (_rowsLock)
		{
			var key = change.LogicalKey;

			if (!this._workStateRows.TryGetValue(key, out var row))
			{
				// Evict before inserting, so the dictionary holds at most MaxRecentRows rows.
				this.EvictWorkStateRowIfFullLocked();

				row = Dalrotix.Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Get();
				row.LogicalKey = key;
				row.ContentType = "Unknown";
				row.IndexableStatus = "Unknown";
				row.RequestTime = "--";

				this._workStateRows[key] = row;
			}
			else if (row.RowRevision >= change.RowRevision)
			{
				return false;
			}

			// The row is this attempt's display, so the processing row for the same URL (if any)
			// must not also display. Dictionary-only, never the finished queue.
			if (this._pagesToCrawl.TryRemove(change.Url, out var originalRow) && originalRow != null)
			{
				Dalrotix.Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Return(originalRow);
			}

			row.Url = change.Url;
			row.Depth = change.CrawlDepth;
			row.Source = change.Source;
			row.RowRevision = change.RowRevision;
			row.AttemptNumber = change.AttemptNumber;
			row.WaitingReason = change.WaitingReason;
			row.RetryDeadlineUtc = change.RetryDeadlineUtc;
			row.PreviousHttpStatus = change.PreviousHttpStatus;
			row.HttpStatus = change.PreviousHttpStatus?.ToString();
			// Cleared first, so that only a Retrying probe ends up flagged.
			row.IsActiveProbe = false; // set per branch below

			switch (change.WorkState)
			{
				case RateLimiting.RateLimitAttemptWorkState.Waiting:
					row.WorkState = "Waiting";
					row.Status = "Waiting";
					break;
				case RateLimiting.RateLimitAttemptWorkState.Retrying:
					row.WorkState = "Retrying";
					row.Status = "Retrying";
					row.IsActiveProbe = change.AttemptKind == RateLimiting.RateLimitAttemptKind.Probe;
					break;
				case RateLimiting.RateLimitAttemptWorkState.NotRetried:
					row.WorkState = null;
					row.Status = "Not Retried";
					row.WaitingReason = change.WaitingReason ?? "Not retried — audit finished";
					break;
				case RateLimiting.RateLimitAttemptWorkState.CapTerminal:
					row.WorkState = null;
					// Terminal rows have WorkState null. SetPendingRows then skips them, and a
					// processing row can be added again for this URL.
					row.Status = "Not Retried";
					row.WaitingReason = change.WaitingReason ?? "Not retried — rate limit attempt cap reached";
					break;
			}

			this._itemsDirty = true;
			return true;
		}
	}

	public void MarkPendingRowsWaiting(string reason)
	{
		this.SetPendingRows("Waiting", "Waiting", reason);
	}

	public void AbandonPendingRows(string reason)
	{
		this.SetPendingRows(null, "Not Retried", reason);
	}

	private void SetPendingRows(string workState, string status, string reason)
	{
		if (this._workStateRows == null)
		{
			return;
		}

		lock (_rowsLock)
		{
			foreach (var row in this._workStateRows.Values)
			{
				// Terminal rows keep their final status and reason.
				if (row.WorkState == null)
				{
					continue;
				}

				row.WorkState = workState;
				row.Status = status;
				row.WaitingReason = reason;
				row.IsActiveProbe = false;
			}

			this._itemsDirty = true;
		}
	}

	public void ClearWorkStateRows()
	{
		if (this._workStateRows == null)
		{
			return;
		}

		lock (_rowsLock)
		{
			foreach (var row in this._workStateRows.Values)
			{
				Dalrotix.Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Return(row);
			}

			this._workStateRows.Clear();
			this._itemsDirty = true;
		}
	}

	/// <summary>
	///     Sets the Waiting count from the caller's own scan; a negative count clears it, so that
	///     WaitingToRetryCount falls back to scanning the rows.
	/// </summary>
	public void SetWaitingToRetryCount(int count)
	{
		this.WaitingToRetryCount = count;
	}

	/// <summary>
	///     Fallback count of rows in work state Waiting, scanning the work-state rows, or the
	///     displayed items while the work-state rows are not initialised.
	/// </summary>
	private int CountWaitingRows()
	{
		var workStateRows = this._workStateRows;
		if (workStateRows == null)
		{
			var items = this._items;
			return items == null ? 0 : items.Count(i => i.WorkState == "Waiting");
		}

		var count = 0;
		foreach (var row in workStateRows.Values)
		{
			if (row.WorkState == "Waiting")
			{
				count++;
			}
		}

		return count;
	}

	/// <summary>
	///     True when a pending work-state row already exists for this URL, so the worker's own
	///     processing row must not stack a second one (caller holds the rows lock).
	/// </summary>
	private bool HasWorkStateRowForUrlLocked(string url)
	{
		if (this._workStateRows == null || this._workStateRows.IsEmpty)
		{
			return false;
		}

		foreach (var row in this._workStateRows.Values)
		{
			// A row with WorkState == null is terminal; the worker's own processing row for the
			// same URL is then added as usual.
			if (row.WorkState != null && string.Equals(row.Url, url, System.StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	///     Removes and returns the work-state row for this URL, if one exists (caller holds the rows lock).
	/// </summary>
	private bool TryRemoveWorkStateRowByUrlLocked(string url, out CrawledLogItem row)
	{
		row = null;
		if (this._workStateRows == null || this._workStateRows.IsEmpty)
		{
			return false;
		}

		string keyToUse = null;
		// Only the first row with this URL is removed. Other rows with the same URL, under
		// different logical keys, stay.
		foreach (var pair in this._workStateRows)
		{
			if (string.Equals(pair.Value.Url, url, System.StringComparison.OrdinalIgnoreCase))
			{
				keyToUse = pair.Key;
				break;
			}
		}

		return keyToUse != null && this._workStateRows.TryRemove(keyToUse, out row) && row != null;
	}

	/// <summary>
	///     Keeps the work-state rows bounded at MaxRecentRows. The row with the oldest revision
	///     that is neither an active probe nor Retrying is evicted; failing that, the oldest row
	///     that is not an active probe. Active probes are never evicted. Evicted pooled instances
	///     are returned; a status change for the evicted URL then just re-inserts.
	///     Caller holds the rows lock.
	/// </summary>
	private void EvictWorkStateRowIfFullLocked()
	{
		// Below the cap, nothing is evicted.
		if (this._workStateRows.Count < CrawledLog.MaxRecentRows)
		{
			return;
		}

		string oldestKey = null;
		// Starting from long.MaxValue, any real revision becomes the first candidate.
		var oldestRevision = long.MaxValue;
		foreach (var pair in this._workStateRows)
		{
			var candidate = pair.Value;
			if (candidate.IsActiveProbe || candidate.WorkState == "Retrying")
			{
				continue; // active probes and Retrying rows are kept in this pass
			}

			if (candidate.RowRevision < oldestRevision)
			{
				oldestRevision = candidate.RowRevision;
				oldestKey = pair.Key;
			}
		}

		// Otherwise the oldest Retrying row goes, so the set stays bounded.
		if (oldestKey == null)
		{
			// When every row is a probe or Retrying, this pass picks the oldest non-probe row.
			// When every row is an active probe, nothing is evicted and the dictionary grows past
			// the cap.
			foreach (var pair in this._workStateRows)
			{
				if (pair.Value.IsActiveProbe)
				{
					continue;
				}

				if (pair.Value.RowRevision < oldestRevision)
				{
					oldestRevision = pair.Value.RowRevision;
					oldestKey = pair.Key;
				}
			}
		}

		if (oldestKey != null && this._workStateRows.TryRemove(oldestKey, out var evicted) && evicted != null)
		{
			Dalrotix.Core.ObjectPooling.ObjectPoolRegistry.CrawledLogItemPool.Return(evicted);
		}
	}

	/// <summary>
	///     Builds the displayed list only when the underlying data changed: every work-state row
	///     (active probes first, then most recent revision), then the processing rows, then the
	///     recently finished rows, newest first.
	///
	///     Every emitted row is a Snapshot(), a copy the displayed list never shares with the
	///     pooled instances that are reused after being returned.
	/// </summary>
	private void RebuildItems()
	{
		lock (_rowsLock)
		{
			// Check the flag again under the lock. Another reader may already have rebuilt the
			// list between the unlocked check in Items and this point.
			if (!_itemsDirty)
			{
				return;
			}

			var pending = this._workStateRows?.Values.ToList() ?? new List<CrawledLogItem>();
			var originals = this._pagesToCrawl?.Values.ToList() ?? new List<CrawledLogItem>();
			var finished = this._queuedItems?.ToList() ?? new List<CrawledLogItem>();

			var list = new List<CrawledLogItem>(pending.Count + originals.Count + finished.Count);

			// Active probes sort ahead because true orders after false. Within each group the
			// highest RowRevision comes first.
			foreach (var row in pending.OrderByDescending(r => r.IsActiveProbe)
			                           .ThenByDescending(r => r.RowRevision))
			{
				// Each row goes out as a snapshot, because the pooled originals are returned and
				// reused while the display may still hold this list.
				list.Add(row.Snapshot());
			}

			// Processing rows sort after the work-state rows and before the finished rows.
			foreach (var row in originals)
			{
				list.Add(row.Snapshot());
			}

			// The queue is oldest-first; the display wants newest first.
			for (var i = finished.Count - 1; i >= 0; i--)
			{
				list.Add(finished[i].Snapshot());
			}

			this._items = list;
			_itemsDirty = false;
		}
	}
}
