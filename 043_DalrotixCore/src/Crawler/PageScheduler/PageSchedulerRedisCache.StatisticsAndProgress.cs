/*
 * Keeps a crawl's counters in Redis hashes and moves the scheduler between crawl stages. It also
 * turns pages to crawl into hash entries and back, and finishes or cancels the run. Keys are built
 * from _currentStageKeyPrefix, which is the crawl ID plus the lowercased stage name, and
 * statistics keys also use _currentStatisticsId. ResetSchedulerCrawlStage sets both values and
 * then calls InitializeStatistics and InitializeStageProgress, so it must run before any
 * stage-scoped key is used. Redis calls go through _retryPolicy, and the methods that catch
 * exceptions log them and return false, null or the cached progress object.
 */
using System.Buffers;
using System.Collections.Concurrent;
using Dalrotix.Core.Crawler.PageProcessor;
using Dalrotix.Core.Crawler.PageScheduler.Ordering;
using Dalrotix.Core.ObjectPooling;
using Dalrotix.Core.Processing;
using Polly;
using Polly.Retry;
using StackExchange.Redis;

namespace Dalrotix.Core.Crawler.PageScheduler;

public partial class PageSchedulerRedisCache : IProcessScheduler, IPageScheduler, IDisposable
{
    /// <summary>
    /// Syncs _currentStatisticsId with the stage's ID key and then writes the start of the
    /// statistics hash, with every counter set to zero. When ResetSchedulerCrawlStage calls this,
    /// it has just written the ID key, so the else branch runs and adopts that same ID.
    /// </summary>
    private void InitializeStatistics()
    {
        try
        {
            string statsKey = GetStatisticsKey();
            string idKey = GetStatisticsIdKey();

            // Check if we have a persistent current statistics ID
            var currentStatisticsId = Interlocked.CompareExchange(ref _currentStatisticsId, 0, 0);

            // Get or create the current statistics ID for this stage
            var existingId = _retryPolicy.Execute(() => _database.StringGet(idKey));
            // A missing key reads as null, so this is the first time the stage is seen under this
            // prefix.
            if (existingId.IsNullOrEmpty)
            {
                // First time for this stage, start with ID 1
                Interlocked.Exchange(ref _currentStatisticsId, 1); // Reset to 1 for new stage
                currentStatisticsId = 1;
                // Persisting the ID lets later calls, and a restarted process, find the same
                // statistics hash for this stage.
                _retryPolicy.Execute(() => _database.StringSet(idKey, currentStatisticsId));
            }
            else
            {
                // The RedisValue is converted to int. A value that doesn't parse as an integer
                // throws, and the catch below logs it.
                currentStatisticsId = (int)existingId;
                Interlocked.Exchange(ref _currentStatisticsId, currentStatisticsId); // Sync with Redis
            }

            // Reset counts for debugging counters for a new stage
            _pageSchedulerLogger.UpdateResetCounts(currentStatisticsId, _currentSchedulerCrawlStage!.Value);

            // Initialize new statistics using the current ID
            var statsData = new HashEntry[]
            {
                new HashEntry("Id", currentStatisticsId),
                new HashEntry("SchedulerCrawlStage", (int)_currentSchedulerCrawlStage!.Value),
                new HashEntry("StartTime", DateTime.UtcNow.ToString("O")),
                new HashEntry("Crawled", 0),
                new HashEntry("Scheduled", 0),
                new HashEntry("InternalCrawled", 0),
                new HashEntry("ExternalCrawled", 0),
                new HashEntry("InternalScheduled", 0),
                new HashEntry("ExternalScheduled", 0),
                new HashEntry("InternalAvgTimeToFirstByte", 0),
                new HashEntry("ExternalAvgTimeToFirstByte", 0)
                // Don't overwrite EndTime if it exists
            };

            // HashSet writes only the listed fields, so any other fields already in the hash keep
            // their values.
            _retryPolicy.Execute(() => _database.HashSet(statsKey, statsData));
        }
        catch (Exception ex)
        {
            // The exception is swallowed. The caller goes on with whatever ID was set in memory
            // before the failure.
            _logger.Error(ex, "[PageSchedulerRedisCache.InitializeStatistics] Failed to initialize statistics in Redis");
        }
    }

    /// <summary>
    /// Copies the _pageSchedulerLogger counters into the statistics hash, no more often than the
    /// configured interval unless forceUpdate is set. For example, with an interval of 10 and a
    /// last write 4 seconds ago, an unforced call returns without writing.
    /// </summary>
    private void UpdateStatistics(bool forceUpdate = false)
    {
        // Only update if enough time has passed (unless forced)
        if (!forceUpdate &&
            (DateTime.UtcNow - _lastStatisticsUpdate).TotalSeconds < _options.StatisticsUpdateIntervalSeconds)
        {
            return;
        }

        // Skips the write when there is no usable connection, so the retry policy is not run
        // against it.
        if (_isDisposed || _redis == null || !_redis.IsConnected)
        {
            return;
        }

        try
        {
            // The lock makes concurrent writers take turns, so each snapshot write and its
            // _lastStatisticsUpdate timestamp stay paired.
            using (_statisticsLock.EnterScope())
            {
                // CompareExchange with 0 and 0 is an atomic read. It only writes when the value is
                // already 0, so it never changes it.
                var currentStatisticsId = Interlocked.CompareExchange(ref _currentStatisticsId, 0, 0);
                // The key embeds the statistics ID, so each ID gets its own hash.
                var statsKey = GetStatisticsKey();

                // Include current statistics ID in the update
                var updates = new HashEntry[]
                {
                    new("Id", currentStatisticsId),
                    new("SchedulerCrawlStage", (int)_pageSchedulerLogger.SchedulerCrawlStage),
                    new("Crawled", _pageSchedulerLogger.TotalCrawled),
                    new("Scheduled", _pageSchedulerLogger.TotalScheduled),
                    new("InternalCrawled", _pageSchedulerLogger.TotalInternalCrawled),
                    new("ExternalCrawled", _pageSchedulerLogger.TotalExternalCrawled),
                    new("InternalScheduled", _pageSchedulerLogger.TotalInternalScheduled),
                    new("ExternalScheduled", _pageSchedulerLogger.TotalExternalScheduled),
                    new("InternalAvgTimeToFirstByte", _pageSchedulerLogger.InternalAvgTimeToFirstByte),
                    new("ExternalAvgTimeToFirstByte", _pageSchedulerLogger.ExternalAvgTimeToFirstByte),
                    new("EndTime", DateTime.UtcNow.ToString("O"))
                };

                // FireAndForget does not wait for the server's reply, so a write that fails on the
                // server side is not seen here.
                _retryPolicy.Execute(() => _database.HashSet(statsKey, updates, CommandFlags.FireAndForget));

                // The timestamp moves only after the write was issued. If the write throws, it
                // keeps its old value and the next call tries again.
                _lastStatisticsUpdate = DateTime.UtcNow;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[PageSchedulerRedisCache] Failed to update statistics in Redis");
        }
    }

    /// <summary>
    /// Switches the scheduler to a new crawl stage. It saves the old stage's data, changes the key
    /// prefix, bumps the statistics ID and reinitializes the stage. For a stage named Foo the
    /// prefix becomes "{crawlId}:foo".
    /// </summary>
    public void ResetSchedulerCrawlStage(SchedulerCrawlStage schedulerCrawlStage)
    {
        // These flags are reset even when the stage is unchanged, because they are set before the
        // early return.
        IsRunning = true;
        IsCancelled = false;
        IsFinished = false;

        if (_currentSchedulerCrawlStage == schedulerCrawlStage)
        {
            return;
        }

        // The stage is null on the first call, so there is no previous stage to save.
        if (_currentSchedulerCrawlStage != null)
        {
            // This call is not forced, so it writes nothing if the interval has not elapsed since
            // the last update.
            UpdateStatistics();
            // This must run before the prefix changes, because GetStageKey uses the current prefix
            // and so saves under the old stage's key.
            UpsertStageProgress();
        }

        _currentSchedulerCrawlStage = schedulerCrawlStage;

        // Reset the cache with new prefix as well
        _currentStageKeyPrefix = $"{_websiteAuditCrawlId}:{schedulerCrawlStage.ToString().ToLower()}";

        // Increment statistics ID for new crawl stage
        Interlocked.Increment(ref _currentStatisticsId);
        // This reads back the incremented ID; for example, a scheduler that was on ID 1 moves to
        // ID 2.
        var newStatisticsId = Interlocked.CompareExchange(ref _currentStatisticsId, 0, 0);

        // Store the statistics ID in Redis
        string idKey = GetStatisticsIdKey();
        // The ID key is built from the new prefix, so each stage stores its own current ID. This
        // call is not inside a try, so an exception left after the retries reaches the caller
        // after the stage has already switched.
        _retryPolicy.Execute(() => _database.StringSet(idKey, newStatisticsId));

        // Reset sequence counts for debugging for the new stage
        _pageSchedulerLogger.UpdateResetCounts(newStatisticsId, schedulerCrawlStage);

        // The ID key was written just above, so InitializeStatistics finds it and keeps the same
        // ID.
        InitializeStatistics();
        // Statistics come first and stage progress second. Both read the new prefix.
        InitializeStageProgress();
    }

    /// <summary>
    /// Starts a fresh in-memory stage progress and then overlays any values saved in Redis. The !
    /// operator does not guard at run time, so .Value throws InvalidOperationException if no stage
    /// is set.
    /// </summary>
    private void InitializeStageProgress()
    {
        _pageSchedulerStageProgress = new();
        _pageSchedulerStageProgress.SetSchedulerCrawlStage(_currentSchedulerCrawlStage!.Value);

        // The result is ignored. When there is no saved hash or the stage does not match, the
        // counters keep the fresh object's defaults.
        RestoreStageProgress();

        UpdateRemainingUrlsForScheduleStaging();
    }

    /// <summary>
    /// Writes the in-memory stage counters to the stage hash. It returns false when the scheduler
    /// is closed or disposed, or when the retries fail.
    /// </summary>
    public bool UpsertStageProgress()
    {
        if (IsClosedOrDispose()) return false;
        try
        {
            var stageProgressData = new HashEntry[]
            {
                new("SchedulerCrawlStage", (int)_currentSchedulerCrawlStage!.Value),
                new("Crawled", _pageSchedulerStageProgress.Crawled),
                new("Scheduled", _pageSchedulerStageProgress.Scheduled),
                new("Remaining", _pageSchedulerStageProgress.Remaining),
                new("LastUpdated", DateTime.UtcNow.ToString("O"))
            };
            // The whole write runs inside the retry policy, so a transient Redis error is retried
            // before the catch sees it.
            _retryPolicy.Execute(() =>
            {
                _database.HashSet(GetStageKey(), stageProgressData);
            });
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[PageSchedulerRedisCache.UpsertStageProgress] Error upserting stage progress for {Stage}", _currentSchedulerCrawlStage);
            return false;
        }
    }

    /// <summary>
    /// Loads the saved stage counters into memory. It returns false when there is no hash, when the
    /// stage does not match, when the scheduler is closed, or on an error. Fields with other names
    /// are ignored, and counters absent from the hash are restored as 0.
    /// </summary>
    public bool RestoreStageProgress()
    {
        if (IsClosedOrDispose()) return false;
        try
        {
            var data =
                _retryPolicy.Execute(() => _database.HashGetAll(GetStageKey()));
            // An empty result means the key does not exist, so nothing was saved for this stage.
            if (data.Length == 0)
            {
                return false;
            }

            // Restore the progress data
            var stage = _currentSchedulerCrawlStage!.Value;
            // The stage defaults to the current one, so a hash without a SchedulerCrawlStage field
            // passes the check below.
            int crawled = 0, scheduled = 0, remaining = 0;
            foreach (var entry in data)
            {
                switch (entry.Name.ToString())
                {
                    case "SchedulerCrawlStage":
                        // The value is read as an int and then cast to the enum.
                        stage = (SchedulerCrawlStage)(int)entry.Value;
                        break;
                    case "Crawled":
                        crawled = (int)entry.Value;
                        break;
                    case "Scheduled":
                        scheduled = (int)entry.Value;
                        break;
                    case "Remaining":
                        remaining = (int)entry.Value;
                        break;
                    case "LastUpdated":
                        if (!entry.Value.IsNullOrEmpty) DateTime.TryParse(entry.Value, out _);
                        break;
                }
            }

            // The counters are applied only after every field has been parsed and the stage has
            // matched, so a mismatch leaves the in-memory progress untouched.
            if (stage != _currentSchedulerCrawlStage)
            {
                _logger.Warning("[PageSchedulerRedisCache.RestoreStageProgress] Stage mismatch - Expected: {ExpectedStage}, Found: {FoundStage}",
                    _currentSchedulerCrawlStage, stage);
                return false;
            }
            _pageSchedulerStageProgress.SetCrawled(crawled);
            _pageSchedulerStageProgress.SetScheduled(scheduled);
            _pageSchedulerStageProgress.SetRemaining(remaining);

            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[PageSchedulerRedisCache.RestoreStageProgress] Error restoring stage progress for {Stage}", _currentSchedulerCrawlStage);
            return false;
        }
    }

    private void OutputStatistics(string callingMethod)
    {
    }

    /// <summary>
    /// The flag latches: once the limit is seen, later calls return true without comparing again.
    /// For example, with MaxPagesToCrawl 500 and 500 HTML pages crawled, the comparison is true and
    /// the flag is set.
    /// </summary>
    private bool HasMaxCrawlLimitReached()
    {
        if (_maxHtmlPagesCrawledLimitReached == true)
        {
            return true;
        }
        // The comparison is >=, so reaching the limit exactly counts as reached.
        var hasLimitReached = TotalHtmlPagesCrawled >= _options.MaxPagesToCrawl;

        if (hasLimitReached)
        {
            _maxHtmlPagesCrawledLimitReached = true;
            _logger.Warning(
                "[PageSchedulerRedisCache.HasMaxCrawlLimitReached] Max crawled limit reached: {UrlsCrawled}/{MaxPagesToCrawl}",
                TotalHtmlPagesCrawled, _options.MaxPagesToCrawl);
        }

        return hasLimitReached;
    }

    /// <summary>
    /// The same latch for scheduled HTML pages, checked and set under a lock, so exactly one caller
    /// sets the flag and logs the warning.
    /// </summary>
    public bool HasMaxQueueLimitBeenReached()
    {
        using (_maximumPagesToCrawlLimitQueueReachedLock.EnterScope())
        {
            if (_maxHtmlPagesQueueLimitBeenReached == true)
            {
                return true;
            }

            var hasLimitReached = TotalHtmlPagesScheduled >= _options.MaxPagesToCrawl;

            if (_maxHtmlPagesQueueLimitBeenReached == false && hasLimitReached)
            {
                _maxHtmlPagesQueueLimitBeenReached = true;
                _logger.Warning(
                    "[PageSchedulerRedisCache.HasMaxQueueLimitBeenReached] Max queue limit reached: {UrlsCrawled}/{MaxPagesToCrawl}",
                    TotalHtmlPagesScheduled, _options.MaxPagesToCrawl);
            }
        };

        // Returns the latched flag, which stays true once set.
        return _maxHtmlPagesQueueLimitBeenReached;
    }

    private void DecrementUrlsRemaining()
    {
        // Interlocked keeps concurrent decrements from losing updates.
        Interlocked.Decrement(ref _urlsRemaining);
    }

    private void IncrementUrlsRemaining()
    {
        // Interlocked keeps concurrent increments from losing updates.
        Interlocked.Increment(ref _urlsRemaining);
    }

    private void InitializeProgress()
    {
        // GetProgress writes into _pageSchedulerProgress and returns it when Redis has nothing or
        // fails. Creating the object first means those paths never touch or return null.
        _pageSchedulerProgress = new();
        _pageSchedulerProgress = GetProgress();
        UpdateCrawledAndScheduledHtmlPages();
    }

    /// <summary>
    /// Writes the crawl-wide counters to a key built from the crawl ID alone, so the values span
    /// all stages. It returns false when closed or when the retries fail.
    /// </summary>
    public bool UpsertProgress()
    {
        if (IsClosedOrDispose()) return false;
        try
        {
            var progressData = new HashEntry[]
            {
                new HashEntry("TotalCrawled", _pageSchedulerProgress.TotalCrawled),
                new HashEntry("TotalScheduled", _pageSchedulerProgress.TotalScheduled),
                new HashEntry("TotalHtmlPagesScheduled", _pageSchedulerProgress.TotalHtmlPagesScheduled),
                new HashEntry("TotalHtmlPagesCrawled", _pageSchedulerProgress.TotalHtmlPagesCrawled)
            };
            _retryPolicy.Execute(() =>
            {
                _database.HashSet(GetProgressKey(), progressData);
            });
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[PageSchedulerRedisCache.UpsertProgress] Error upserting progress");
            return false;
        }
    }

    public PageSchedulerProgress GetLatestProgress()
    {
        // Because statistics were just written, the unforced UpdateStatistics inside GetProgress
        // is throttled and does not write again.
        UpdateStatistics(forceUpdate: true);
        return GetProgress();
    }

    /// <summary>
    /// Overlays the crawl-wide hash onto the cached progress object and returns that same instance.
    /// Counters missing from Redis keep their earlier in-memory values. On closed, empty or failed
    /// reads, it returns the cached object as it stands.
    /// </summary>
    public PageSchedulerProgress GetProgress()
    {
        if (IsClosedOrDispose()) return _pageSchedulerProgress;

        // This update is throttled, so frequent progress reads don't issue a statistics write each
        // time.
        UpdateStatistics();

        try
        {
            var data = _retryPolicy.Execute(() => _database.HashGetAll(GetProgressKey()));
            if (data.Length == 0)
            {
                return _pageSchedulerProgress;
            }

            foreach (var entry in data)
            {
                switch (entry.Name.ToString())
                {
                    case "TotalCrawled":
                        _pageSchedulerProgress.SetCrawled((int)entry.Value);
                        break;
                    case "TotalScheduled":
                        _pageSchedulerProgress.SetScheduled((int)entry.Value);
                        break;
                    case "TotalHtmlPagesCrawled":
                        _pageSchedulerProgress.SetHtmlPagesCrawled((int)entry.Value);
                        break;
                    case "TotalHtmlPagesScheduled":
                        _pageSchedulerProgress.SetHtmlPagesScheduled((int)entry.Value);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[PageSchedulerRedisCache] Failed to get progress from Redis");
        }

        return _pageSchedulerProgress;
    }

    /// <summary>
    /// Queue, page and crawled-page keys all include the stage prefix, so each stage has its own
    /// set of keys.
    /// </summary>
    private string GetQueueKey() => "queue:" + _currentStageKeyPrefix;
    private string GetPageKey(long uriHash) => $"page:{_currentStageKeyPrefix}:{uriHash}";
    private string GetCrawledKey(long uriHash) => $"crawled:{_currentStageKeyPrefix}:crawled:{uriHash}";

    /// <summary>
    /// The ID is read at call time, so changing _currentStatisticsId points later calls at a
    /// different hash.
    /// </summary>
    private string GetStatisticsKey() => $"stats:{_currentStageKeyPrefix}:{_currentStatisticsId}";

    private string GetStatisticsIdKey() => $"stats_current_id:{_currentStageKeyPrefix}";
    /// <summary>
    /// The crawl-wide key is "progress:{crawlId}", while the stage key adds ":{stage}", so the two
    /// never collide.
    /// </summary>
    private string GetProgressKey() => $"progress:{_websiteAuditCrawlId}";
    private string GetStageKey() => $"progress:{_currentStageKeyPrefix}";

    /// <summary>
    /// Builds hash entries for a page. It uses Url, or Uri.AbsoluteUri when Url is empty, and
    /// returns an empty array when neither gives a URL. Booleans are stored as 1 or 0. Some
    /// optional fields are left out when they are empty or zero.
    /// </summary>
    private static HashEntry[] SerializePageToCrawl(PageToCrawl page)
    {
        var urlAbsoluteUri = page.Url;
        if (string.IsNullOrEmpty(page.Url) && page.Uri != null)
        {
            urlAbsoluteUri = page.Uri.AbsoluteUri;
        }

        if (string.IsNullOrEmpty(urlAbsoluteUri))
        {
            return [];
        }

        var entries = new List<HashEntry>
        {
            new HashEntry("UriHash", page.UriHash),
            new HashEntry("Url", urlAbsoluteUri),
            new HashEntry("Source", (int)page.Source),
            new HashEntry("CrawlSource", (int)page.CrawlSource),
            new HashEntry("Disallowed", page.Disallowed ? 1 : 0),
            new HashEntry("RedirectType", (int)page.RedirectType),
            new HashEntry("IsInternal", page.IsInternal ? 1 : 0),
            new HashEntry("CrawlDepth", page.CrawlDepth)
        };

        if (!string.IsNullOrEmpty(page.RobotsTxtRule))
            entries.Add(new HashEntry("RobotsTxtRule", page.RobotsTxtRule));

        if (!string.IsNullOrEmpty(page.ParentUrl))
            entries.Add(new HashEntry("ParentUrl", page.ParentUrl));

        // Zero hashes are not written, so on reading back the field is absent and the object's
        // value is not set from Redis.
        if (page.SitemapUrlHash != 0)
            entries.Add(new HashEntry("SitemapUrlHash", page.SitemapUrlHash));

        entries.Add(new HashEntry("IsSubDomain", page.IsSubDomain ? 1 : 0));

        if (page.RedirectedFromHash != 0)
            entries.Add(new HashEntry("RedirectedFromHash", page.RedirectedFromHash));

        entries.Add(new HashEntry("RedirectLoop", page.RedirectLoop ? 1 : 0));

        if (!string.IsNullOrEmpty(page.RedirectedToUrl))
            entries.Add(new HashEntry("RedirectedToUrl", page.RedirectedToUrl));

        if (page.RedirectedToHash != 0)
            entries.Add(new HashEntry("RedirectedToHash", page.RedirectedToHash));

        if (!string.IsNullOrEmpty(page.RedirectedFromUrl))
            entries.Add(new HashEntry("RedirectedFromUrl", page.RedirectedFromUrl));

        if (!string.IsNullOrEmpty(page.ExpectedLanguage))
            entries.Add(new HashEntry("ExpectedLanguage", page.ExpectedLanguage));

        entries.Add(new HashEntry("IsRoot", page.IsRoot ? 1 : 0));
        entries.Add(new HashEntry("IsNofollow", page.IsNofollow ? 1 : 0));

        if (page.RedirectPosition != 0)
            entries.Add(new HashEntry("RedirectPosition", page.RedirectPosition));

        entries.Add(new HashEntry("IsRetry", page.IsRetry ? 1 : 0));
        entries.Add(new HashEntry("Retrying", page.Retrying ? 1 : 0));

        // The decimal is stored as a double, and DeserializePageToCrawl converts it back through
        // double, so only double precision survives the round trip.
        if (page.RetryAfter != 0)
            entries.Add(new HashEntry("RetryAfter", (double)page.RetryAfter));

        if (page.RetryCount != 0)
            entries.Add(new HashEntry("RetryCount", page.RetryCount));

        // The "O" format writes a round-trip ISO 8601 timestamp, which DateTime.TryParse reads
        // back.
        if (page.CrawlStart.HasValue)
            entries.Add(new HashEntry("CrawlStart", page.CrawlStart.Value.ToString("O")));

        return entries.ToArray();

    }
    /// <summary>
    /// Fills a page object taken from ObjectPoolRegistry, starting from the given hash. A stored
    /// UriHash field overrides that hash. It returns null if anything throws, for example when a
    /// malformed Url makes new Uri throw UriFormatException.
    /// </summary>
    private PageToCrawl DeserializePageToCrawl(HashEntry[] data, long uriHash)
    {
        try
        {
            var result = ObjectPoolRegistry.PageToCrawlPool.Get();
            result.UriHash = uriHash;

            // Field order does not matter, and names not matched by a case are ignored.
            foreach (var field in data)
            {
                // Skip invalid or empty RedisValue
                if (field.Value.IsNullOrEmpty)
                    continue;

                switch (field.Name.ToString())
                {
                    case "UriHash": result.UriHash = (long)field.Value; break;
                    case "Url": result.Url = field.Value; break;
                    case "Source": result.Source = (Dalrotix.Core.Uris.UriSource)(int)field.Value; break;
                    case "CrawlSource": result.CrawlSource = (Crawler.PageScheduler.CrawlSource)(int)field.Value; break;
                    // Booleans were written as 1 or 0, so any other number reads as false.
                    case "Disallowed": result.Disallowed = (int)field.Value == 1; break;
                    case "RedirectType": result.RedirectType = (WebsiteAuditor.Urls.RedirectType)(int)field.Value; break;
                    case "IsInternal": result.IsInternal = (int)field.Value == 1; break;
                    case "CrawlDepth": result.CrawlDepth = (int)field.Value; break;
                    case "RobotsTxtRule": result.RobotsTxtRule = field.Value; break;
                    case "ParentUrl": result.ParentUrl = field.Value; break;
                    case "SitemapUrlHash": result.SitemapUrlHash = (long)field.Value; break;
                    case "IsSubDomain": result.IsSubDomain = (int)field.Value == 1; break;
                    case "RedirectedFromHash": result.RedirectedFromHash = (long)field.Value; break;
                    case "RedirectLoop": result.RedirectLoop = (int)field.Value == 1; break;
                    case "RedirectedToUrl": result.RedirectedToUrl = field.Value; break;
                    case "RedirectedToHash": result.RedirectedToHash = (long)field.Value; break;
                    case "RedirectedFromUrl": result.RedirectedFromUrl = field.Value; break;
                    case "ExpectedLanguage": result.ExpectedLanguage = field.Value; break;
                    case "IsRoot": result.IsRoot = (int)field.Value == 1; break;
                    case "IsNofollow": result.IsNofollow = (int)field.Value == 1; break;
                    case "RedirectPosition": result.RedirectPosition = (int)field.Value; break;
                    case "IsRetry": result.IsRetry = (int)field.Value == 1; break;
                    case "Retrying": result.Retrying = (int)field.Value == 1; break;
                    // The value is read as a double and then converted to decimal, the reverse of
                    // the serializer's cast.
                    case "RetryAfter": result.RetryAfter = (decimal)(double)field.Value; break;
                    case "RetryCount": result.RetryCount = (int)field.Value; break;
                    case "CrawlStart":
                        // If the timestamp fails to parse, CrawlStart is left without a value from
                        // Redis.
                        if (DateTime.TryParse(field.Value, out var crawlStart))
                            result.CrawlStart = crawlStart;
                        break;
                }
            }

            // Reconstruct URI if needed
            if (!string.IsNullOrEmpty(result.Url))
                result.Uri = new Uri(result.Url!);

            return result;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[PageSchedulerRedisCache] Failed to deserialize PageToCrawl for hash {UriHash}", uriHash);
            // Callers must check for null, because this is the only sign that deserialization
            // failed.
            return null;
        }
    }

    /// <summary>
    /// The flags are checked once without the lock and again inside it, so when threads race, only
    /// one runs the final flush. IsFinished is set after InsertPendingPagesAndStatistics, so an
    /// exception there leaves it false and reaches the caller.
    /// </summary>
    public void Finished()
    {
        // Do not finish already cancelled or finished
        if (IsCancelled || IsFinished) return;

        using (_cleanUpLock.EnterScope())
        {
            if (IsCancelled || IsFinished) return;

            // Marks the scheduler as stopped before the pending pages and statistics are written.
            IsRunning = false;
            _logger.Information("[PageSchedulerRedisCache.Finished] Finishing page scheduler");

            InsertPendingPagesAndStatistics();

            _logger.Information("[PageSchedulerRedisCache.Finished] Page scheduler finished successfully");
            IsFinished = true;
        }
    }

    /// <summary>
    /// Uses the same lock and the same two flags as Finished, so whichever call takes the lock
    /// first wins and the other returns without flushing.
    /// </summary>
    public void Cancel()
    {
        // Do not cancel already cancelled or finished
        if (IsCancelled || IsFinished) return;

        using (_cleanUpLock.EnterScope())
        {
            if (IsCancelled || IsFinished) return;

            IsRunning = false;
            _logger.Information("[PageSchedulerRedisCache.Cancel] Cancelling page scheduler");

            InsertPendingPagesAndStatistics();

            _logger.Information("[PageSchedulerRedisCache.Cancel] Page scheduler cancelled successfully");
            IsCancelled = true;
        }
    }

}
