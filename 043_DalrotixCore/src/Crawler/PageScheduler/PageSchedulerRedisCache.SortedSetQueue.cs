/*
 * Keeps a crawl's page queue in a Redis sorted set whose member scores encode priority and state,
 * and reads and changes that set only through Lua scripts and sorted-set queries. The constructor
 * builds every prefixed key name from the caller's prefix, the sitemap and start/external seeds,
 * and the Redis database number, and it must run before any other member. Pop claims the next page
 * by script, and the count methods read totals and per-status bands. GetStatistics and Dispose
 * both first run a drain loop that pops whatever the scheduled page cache still offers and waits
 * on pending claims. Dispose then marks the scheduler complete in the shared info cache.
 */
using Microsoft.Extensions.ObjectPool;
using Serilog;
using Dalrotix.Common.Utility;
using Dalrotix.Core.Cache.Stores;
using Dalrotix.Core.Crawler.Crawling;
using Dalrotix.Core.Cryptography;
using Dalrotix.Core.Lifecycle;
using Dalrotix.Core.Processing;
using Dalrotix.WebsiteAuditor.Contracts.Enums;
using StackExchange.Redis;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Crawler.PageScheduler;

public partial class PageSchedulerRedisCache : IProcessScheduler, IPageScheduler, IDisposable
{
    private readonly int _maxPersistentPageCount;
    /// <summary>
    /// Caller prefix plus an underscore plus a part built from the seeds. The pop script gets it as
    /// KEYS[3] and appends "CrawlCompleted" to it to read the ID of a finished crawl.
    /// </summary>
    private readonly string _redisPrefix;
    /// <summary>
    /// Adds the Redis database number to the prefix, so the same seeds in another database get
    /// different keys. The constructor takes the text between the first '{' and '}' as the crawl
    /// ID, so this string must contain a braced segment, or the index [1] throws.
    /// </summary>
    private readonly string _prefixedProjectRoot;
    /// <summary>
    /// Sorted set that holds the crawl's pages. All three scripts and the pending-TTL query use
    /// this key, and the pop script also pulls the braced crawl ID out of it.
    /// </summary>
    private readonly string _prefixedPageCacheSetName;
    private readonly string _prefixedPageCacheQueueName;
    private readonly string _prefixedPageCacheHtmlPagesResultList;
    private readonly string _prefixedPageCacheHtmlPagesResultCount;
    private readonly string _prefixedPageCacheHtmlPagesResultErrorCount;
    private readonly string _prefixedPageStorageList;
    private readonly string _prefixedPageCacheExploreCount;
    private readonly AsyncLock _asyncLock = new();
    private readonly RedisScheduledPageCache _redisScheduledPageCache;
    private readonly ObjectPool<HashSetWithLock<string>> _hashSetPool;
    private readonly ObjectPool<ConcurrentFixedStringDictionary> _fastConcurrentFixedStringDictionaryPool;
    private readonly HashSetWithLock<FileCachedDocumentResult> _persistedPageCacheResultHashset;
    private readonly LocalLogCache _localLogCache;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    /// <summary>
    /// Persisted page URLs grouped by page type. The constructor reads only the Ignored and
    /// NoFollow groups from it.
    /// </summary>
    private readonly ILookup<CachedDocumentResultStatistics.PageTypeBreakdown, string> _persistedPageCacheResults;
    private readonly RedisInfoCache _redisInfoCache;
    private readonly IConnectionMultiplexer _redisConnection;
    /// <summary>
    /// Read from the crawl config in the constructor and reported back unchanged in every
    /// statistics result.
    /// </summary>
    private SchedulerType _schedulerType;
    private FileCachedDocumentResult _claimedRecord;

    /// <summary>
    /// Pops the next item from the sorted set, claiming it and setting it's expiry flag for X seconds.
    /// An item can only be claimed once within X seconds.
    /// The pop order from the sorted set is by lowest score first, which we use to indicate the priority of the page.
    /// So we use a score of 1 for sitemap pages, 2 for external pages, 3 for internal pages as a result.
    /// </summary>
    private static readonly string PopPagesScript =
        """
            -- Bias the pop towards sitemap items by looping over the sorted set X times,
            -- attempting to find a valid 'sitemap' item each time. After X iterations, we look for an item of any type.
            -- This prevents the issue where pending sitemap pages are left in the sorted set if the crawl is done slowly,
            -- because the items become stale after an hour. (Which is only a matter of time for sites with 10K+ pages now
            -- that we have improved the speed and parallelism.)
            -- It is also important to bias because if you are adding 100 pages per crawled page, there is a risk of
            -- biasing the crawl entirely towards crawling those pages at the expense of the rest of the sitemap (say that
            -- it does an FIFO or LIFO pop).
        
            -- Remove stale items. This can happen if they are added after a crawl is complete (the pop/expire script wasn't
            -- run again to clear them). They have to be blocked, because there is no way for the pop/expire to know that the crawl
            -- is complete, and we cannot check for crawl completion in the check/expire script, because then we would be unable
            -- to add sitemap pages after a crawl is complete.
            local function removeStaleItems(cached_set)
                local arr_to_remove = { }
                local arr_size = 0;
                local arr_index = 1;
                local data = redis.call('zrange', cached_set, 0, 1000, 'withscores')
                local prefix = tostring(os.time()) .. "|"
                for i=1,#data, 2 do
                    if(tostring(data[i + 1]) < prefix) then
                        arr_to_remove[arr_index] = data[i]
                        arr_index = arr_index + 1
                        arr_size = arr_index - 1
                    end
                end
                if(arr_size > 0) then
                    redis.call('zrem', cached_set, unpack(arr_to_remove))
                end
            end  
            
            -- Looks for valid sitemap items that have not been crawled or are not expired.
            -- The sitemap items are indicated by score 1.
            local function lookForNonExpiredSitemapItem(pageCacheSetName)
                local data = redis.call('zrangebyscore', pageCacheSetName, 1, 9.9, 'limit', 0, 1)
                for i=1, #data do
                    local score = redis.call('zscore', pageCacheSetName, data[i])
                    -- Hour in seconds, increased from 10 to 60 minutes, to prevent issues with overlapping crawls
                    -- that can result in pending URLs in the sorted set that are never explored.
                    local expiry = 3600 
                    local oldScore = score .. '|'
                    local newScore = (os.time() + expiry) .. '|' .. score 
                    redis.call('zadd', pageCacheSetName, 'xx', newScore, data[i])
                    return { data[i], oldScore }
                end
                return { }
            end  
            
            -- Looks for valid non-sitemap items that have not been crawled or are not expired.
            -- The non-sitemap items are indicated by score 2 (external) and 3 (internal).
            local function lookForNonExpiredAnyItem(pageCacheSetName)
                local data = redis.call('zrangebyscore', pageCacheSetName, 2, 9.9, 'limit', 0, 1)
                for i=1, #data do
                    local score = redis.call('zscore', pageCacheSetName, data[i])
                    -- Hour in seconds, increased from 10 to 60 minutes, to prevent issues with overlapping crawls
                    -- that can result in pending URLs in the sorted set that are never explored.
                    local expiry = 3600
                    local oldScore = score .. '|'
                    local newScore = (os.time() + expiry) .. '|' .. score 
                    redis.call('zadd', pageCacheSetName, 'xx', newScore, data[i])
                    return { data[i], oldScore }
                end
                return { }
            end  
            
            -- Get the crawl ID.
            -- This has to be done within the script, because it will interfere with the ability of the 
            -- script to be repeatable if it happens to run again while things are completing up. 
            -- i.e. if we fetch the crawl ID before we run the script, then there is a window in which it can return
            -- a different result if the script is then run again.
            local crawlId = string.match(KEYS[1], "{.*}")
            local crawlIdCompleted = redis.call('get', KEYS[3] .. "CrawlCompleted")
            
            -- Bail if the crawl is already marked as completed
            if(crawlIdCompleted == crawlId) then 
                return { } 
            end
            
            -- We do NOT need to handle HTML limits in this script, as we filter out items that have no slots available
            -- a LEVEL higher up.
            
            -- Bias towards sitemap pages, but bail if we haven't got one after X iterations
            -- This is to prevent a situation where a crawl with many sitemap pages under construction is biased
            -- towards their discovery and leaves some unexplored.            
            for i=1,KEYS[2] + 1 do
                local sitemapItemResult = lookForNonExpiredSitemapItem(KEYS[1])
                local sitemapItem = sitemapItemResult[1]
                local sitemapItemOldScore = sitemapItemResult[2]
                local sitemapItemCount = redis.call('zcard', KEYS[1]);
                if(sitemapItem) then
                    -- Return the item for crawling, its timestamp of expiration, and the sitemap item count.
                    return { sitemapItem, sitemapItemOldScore, sitemapItemCount }
                end
                if(i == KEYS[2]) then
                    -- Eagerly break - we have done X iterations finding no items without expiry.
                    break
                end
                removeStaleItems(KEYS[1])
            end
            
            -- Just pop any old thing.
            local anyItemResult = lookForNonExpiredAnyItem(KEYS[1])
            return anyItemResult
        """;

    /// <summary>
    /// Returns the remaining page count in the sorted set.
    /// </summary>
    private static readonly string RemainingPageCountScript =
        """
            -- This script gets the PageCacheSetName, resets the remaining page
            -- count to the total count of URLs in the set (i.e. remaining = total pages), and returns both.
        
            local totalPageCount = redis.call('zcard', KEYS[1]);
            -- Entries with a score (timestamp) greater than the timestamp are not expired.  
            local remainingPageCount = redis.call('zcount', KEYS[1], os.time() .. '||', '+inf');
            return { totalPageCount, remainingPageCount }
        """;

    /// <summary>
    /// Returns the HTML page counts by status in the sorted set.
    /// </summary>
    private static readonly string CountHtmlPagesScript =
        """
            -- This script gets the count of HTML pages in the cache.
        
            local pagesInCount = redis.call('zcount', KEYS[1], 0, 0);
            local pagesWaitingCount = redis.call('zcount', KEYS[1], 1, 9.9);
            local pagesCheckingCount = redis.call('zcount', KEYS[1], 10, 19.9);
            local pagesCompleteCount = redis.call('zcount', KEYS[1], 20, 20);
            local pagesErrorCount = redis.call('zcount', KEYS[1], 21, 21);
            return { pagesInCount, pagesWaitingCount, pagesCheckingCount, pagesCompleteCount, pagesErrorCount }
        """;
    /// <summary>
    /// Turns the seeds and the database number into the key names, creates the scheduled page cache
    /// and the pools, reads the scheduler type, and can preload the ignored and nofollow URL
    /// caches.
    /// </summary>
    public PageSchedulerRedisCache(string prefix, List<UriWithSeedDetails> seedList, PageSchedulingParams pageSchedulingParams,
        ILookup<CachedDocumentResultStatistics.PageTypeBreakdown, string> persistedPageCacheResults, IConnectionMultiplexer redisConnection,
        RedisInfoCache redisInfoCache, ObjectPool<StringBuilder> stringBuilderPool, LocalLogCache localLogCache)
    {
        _maxPersistentPageCount = pageSchedulingParams.MaxPersistedPages;
        _persistedPageCacheResults = persistedPageCacheResults;
        _redisConnection = redisConnection;
        _redisInfoCache = redisInfoCache;

        var redisDb = _redisConnection.GetDatabase();
        // First throws InvalidOperationException when no seed matches. The seed list therefore
        // needs one Sitemap seed and one Start or External seed, and only the first of each kind
        // is used.
        var sitemap = seedList.First(f => f.SeedType == SeedType.Sitemap).Value;
        var domain = seedList.First(f => f.SeedType == SeedType.Start || f.SeedType == SeedType.External).Value;

        _redisPrefix = prefix + "_" + RedisHelpers.ConstructPrefixFromSeeds(sitemap, domain);
        // For example, database 0 appends "0" to the prefix. Every per-crawl key below is then
        // derived from this root.
        _prefixedProjectRoot = _redisPrefix + redisDb.Database;
        _prefixedPageCacheSetName = RedisHelpers.AddPrefix(HtmlDocumentQueue.PageCacheSetNameEntry, _prefixedProjectRoot);
        _prefixedPageCacheQueueName = RedisHelpers.AddPrefix(HtmlDocumentQueue.PageCacheQueueNameEntry, _prefixedProjectRoot);
        _prefixedPageCacheHtmlPagesResultList = RedisHelpers.AddPrefix(HtmlDocumentQueue.PageCacheHtmlPagesResultListName, _prefixedProjectRoot);
        _prefixedPageCacheHtmlPagesResultCount = RedisHelpers.AddPrefix(HtmlDocumentQueue.PageCacheHtmlPagesResultCount, _prefixedProjectRoot);
        _prefixedPageCacheHtmlPagesResultErrorCount = RedisHelpers.AddPrefix(HtmlDocumentQueue.PageCacheHtmlPagesResultErrorCount, _prefixedProjectRoot);
        // Builds the same root as _prefixedProjectRoot, but as a separate expression.
        _prefixedPageStorageList = RedisHelpers.AddPrefix(HtmlDocumentQueue.PageStoragePageListEntry, _redisPrefix + redisDb.Database);
        _prefixedPageCacheExploreCount = RedisHelpers.AddPrefix(HtmlDocumentQueue.PageCacheExploreCount, _prefixedProjectRoot);
        // Receives the shorter _redisPrefix, which has no database number, rather than the project
        // root.
        _redisScheduledPageCache =
            new RedisScheduledPageCache(_redisPrefix, seedList, pageSchedulingParams, undiscoveredPages: PendingPageCount, redisConnection, redisInfoCache, localLogCache);
        _hashSetPool = new DefaultObjectPool<HashSetWithLock<string>>(new HashSetWithLockWithItemsObjectPolicy<string>());
        _fastConcurrentFixedStringDictionaryPool =
            new DefaultObjectPool<ConcurrentFixedStringDictionary>(new ConcurrentFixedStringDictionaryObjectPolicy());
        _persistedPageCacheResultHashset = new();
        _localLogCache = localLogCache;
        // Writes and reads enums as their names and resolves types through the source-generated
        // context.
        _jsonSerializerOptions = new()
        {
            Converters = { new JsonStringEnumConverter() },
            TypeInfoResolver = new SourceGenerationJsonContext()
        };

        // Get the crawl ID.
        // Note - not currently used, but should be for security,
        // i.e. so other crawls can't overwrite the values by calling the redis things directly.
        var crawlId = _prefixedProjectRoot.Split('{', '}')[1].Trim();
        // The null-forgiving operator only silences the warning. Passing a null string to
        // Deserialize throws ArgumentNullException.
        var crawlConfigJson = redisInfoCache.GetCrawlConfig()!;
        var crawlConfig = JsonSerializer.Deserialize<Dalrotix.Core.Operations.PageAnalysis.CrawlConfig>(crawlConfigJson);
        // A config that deserializes to null, such as the JSON literal null, or that has no
        // scheduler type falls back to Graph.
        _schedulerType = crawlConfig?.SchedulerType ?? SchedulerType.Graph;

        // Populate the ignored or nofollow pages into the memory cache,
        // because we never intend to follow them / request them for re-crawl ever.
        if (CachedDocumentHtmlIsEmptyCache.ShouldIncludeIgnoredOrNoFollowPages)
        {
            // nameof gives the member name "Ignored", and Enum.Parse below turns it back into
            // PageTypeBreakdown.Ignored, so the lookup key is that enum value.
            var ignoredPageKey = nameof(CachedDocumentResultStatistics.PageTypeBreakdown.Ignored);
            var nofollowPageKey = nameof(CachedDocumentResultStatistics.PageTypeBreakdown.NoFollow);

            // Add these to our record - NOTE - we are doing this during scheduler construction, and assume
            // that we are never going to recheck these. Even if we do, the failure is no big deal.
            // ReSharper disable once AssignNullToNotNullAttribute
            CachedDocumentHtmlIsEmptyCache.KnownIgnoredPages.UnionWith(_persistedPageCacheResults[(CachedDocumentResultStatistics.PageTypeBreakdown)
                Enum.Parse(typeof(CachedDocumentResultStatistics.PageTypeBreakdown), ignoredPageKey)]);
            // An ILookup indexer returns an empty sequence for a key with no entries, so a crawl
            // with no persisted nofollow pages adds nothing here.
            CachedDocumentHtmlIsEmptyCache.KnownNofollowPages.UnionWith(_persistedPageCacheResults[(CachedDocumentResultStatistics.PageTypeBreakdown)
                Enum.Parse(typeof(CachedDocumentResultStatistics.PageTypeBreakdown), nofollowPageKey)]);
        }
    }

    /// <summary>
    /// True when the second value from the remaining-count script is above zero. That value counts
    /// members whose score is at least a bound built from the current Unix time.
    /// </summary>
    public async Task<bool> ArePendingPagesAvailable(bool lockAcquired = false)
    {
        var remainingPages = await GetRemainingPageCount(lockAcquired);
        return remainingPages > 0;
    }

    /// <summary>
    /// Runs the pop script synchronously. KEYS[1] is the page set, KEYS[2] the sitemap bias that
    /// sets how many sitemap-only attempts run before falling back to any score from 2 to 9.9, and
    /// KEYS[3] the prefix used for the crawl-completed check. The script claims a page by rewriting
    /// its score to an expiry-based value.
    /// </summary>
    public async Task<CachedDocumentResult?> Pop()
    {
        try
        {
            var db = _redisConnection.GetDatabase();
            db.ScriptEvaluate(PopPagesScript, [_prefixedPageCacheSetName, RedisHelpers.SitemapBias, _redisPrefix]);
            return new(0);
        }
        catch (Exception e)
        {
            // A failure is logged under the page-scheduler code with the exception message. The
            // bare throw then rethrows it with its original stack trace.
            _localLogCache.AddLanguageLog(LogCode.CRAWL_PAGE_SCHEDULER_GET_NEXT_PAGE_TO_CRAWL_FAILED, e.Message);
            throw;
        }
    }

    public async Task<int> GetRemainingPageCount(bool lockAcquired = false)
    {
        // Keeps only the remaining count and drops the total.
        var (remainingCount, _) = await GetRemainingAndTotalPageCount();
        return remainingCount;
    }

    // Lock prevents multiple instances setting and calling the remaining page count together.
    public async Task<(int, int)> GetRemainingAndTotalPageCount(bool lockAcquired = false)
    {
        var db = _redisConnection.GetDatabase();
        var script = db.ScriptEvaluate(RemainingPageCountScript, [_prefixedPageCacheSetName]);
        var result = (RedisValue[]?) script;
        // The script replies { total, remaining }, but this method returns (remaining, total). The
        // swap here is why callers deconstruct the remaining count first.
        var totalCount = (int) result![0];
        var remainingCount = (int) result[1];
        return (remainingCount, totalCount);
    }

    /// <summary>
    /// Counts members by score band in one script call: 0 is in, 1 to 9.9 waiting, 10 to 19.9
    /// checking, 20 complete, and 21 error. For example, an internal page with score 3 is counted
    /// as waiting. A score outside these bands, such as 19.95 or 22, is counted nowhere.
    /// </summary>
    private async Task<(int, int, int, int, int)> GetHTMLPageResultCounts()
    {
        var db = _redisConnection.GetDatabase();
        var script = db.ScriptEvaluate(CountHtmlPagesScript, [_prefixedPageCacheSetName]);
        var result = (RedisValue[]?) script;
        var pagesInCount = (int) result![0];
        var pagesWaitingCount = (int) result[1];
        var pagesCheckingCount = (int) result[2];
        var pagesCompleteCount = (int) result[3];
        var pagesErrorCount = (int) result[4];
        return (pagesInCount, pagesWaitingCount, pagesCheckingCount, pagesCompleteCount, pagesErrorCount);
    }

    /// <summary>
    /// Drains first, so the counts reflect the set after every available page has been popped. The
    /// drain can run up to 2500 iterations with delays, so this call can take a long time.
    /// </summary>
    public async Task<SchedulerStatistics> GetStatistics()
    {
        await EnsureHTMLPageResultAllExplored();
        var (remainingCount, _) = await GetRemainingAndTotalPageCount();
        var (pagesInCount, pagesWaitingCount, pagesCheckingCount, pagesCompleteCount, pagesErrorCount) =
            await GetHTMLPageResultCounts();
        return new()
        {
            SchedulerType = _schedulerType,
            RemainingPageCount = remainingCount,
            TotalPagesInCount = pagesInCount,
            PagesWaitingCount = pagesWaitingCount,
            PagesCheckingCount = pagesCheckingCount,
            PagesCompleteCount = pagesCompleteCount,
            PagesErrorCount = pagesErrorCount,
        };
    }

    /// <summary>
    /// An iterator, so ReadAllAndClear does not run until the caller starts enumerating. Each call
    /// hands back the results gathered since the last enumeration.
    /// </summary>
    public IEnumerable<CachedDocumentResult> OutstandingCachedDocumentResults()
    {
        // Nothing to do here - the Pages are actually in Redis.
        // For this class, this just reads/returns anything in the meantime cache.
        var webPages = _persistedPageCacheResultHashset.ReadAllAndClear();

        foreach (var webPage in webPages)
        {
            _persistedPageCacheResultHashset.Remove(webPage);
            yield return webPage;
        }
    }

    private async Task PublishRevisitRequest(string url)
    {
        // Not required in a distributed setup, as we RECRAWL
        // pages and then populate pages at completion!
    }

    public void Dispose()
    {
        // Blocks synchronously on the async drain. Crawl completion is recorded only after the
        // drain loop ends.
        EnsureHTMLPageResultAllExploredCompletedAndCrawlCompleted().GetAwaiter().GetResult();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Ensure it has recorded crawl completion, and make sure we have no HTML page results that have not been counted.
    /// </summary>
    private async Task EnsureHTMLPageResultAllExploredCompletedAndCrawlCompleted()
    {
        await EnsureHTMLPageResultAllExplored();
        // Runs only after the drain, so completion is never marked while the scheduled page cache
        // can still return a page.
        _redisInfoCache.PageSchedulerSetComplete();
    }

    private async Task EnsureHTMLPageResultAllExplored()
    {
        // Starts at int.MaxValue so the loop runs at least once. From then on it is bounded by the
        // fresh remaining count and by the 2500-iteration cap.
        var remainingCount = int.MaxValue;
        const int maxIterations = 2500;
        var i = 0;
        while (remainingCount > 0 && i++ < maxIterations)
        {
            // We need to check TTL before we pop, otherwise the pop can sneak in and overwrite the pending ones.
            var ttl = await GetPendingPageTimeToLive();

            // This MUST come after the pending TTL
            // Get item without claiming so we don't have to get too complicated with manipulation
            // of pending statistics.
            var uri = await GetNextPageToCrawl();
            // A found URL leads to a pop and an immediate retry. remainingCount is not refreshed
            // on this path, so only the iteration cap ends a long run of found pages.
            if (uri != null!)
            {
                await Pop();
                continue;
            }

            // We don't really need to check the remaining count, when we have pending pages we bail...
            var newRemainingCount = await GetRemainingPageCount();
            remainingCount = newRemainingCount;
            if (ttl.Any())
            {
                // Give pending a chance to complete...
                Log.Information("EnsureLHTMLPageResultAllExplored: Extending delay waiting for pending using ToList - we should be able to await this collection...");
                // WhenAll over one delay per pending claim waits as long as the longest one. For
                // example, TTLs of 30 s and 120 s pause the loop for about 120 s.
                await Task.WhenAll(ttl.Select(f => Task.Delay(f)).ToList());
                continue;
            }
            // With no pending claims, waits one second before checking again.
            await Task.Delay(1000);
        }
    }

    private readonly TimeSpan ZeroTimeSpan = TimeSpan.Zero;
    private readonly TimeSpan ArtificialDelay = TimeSpan.FromMilliseconds(1);

    /// <summary>
    /// Prefers the first included sitemap page, then the first included external or internal page.
    /// Returns null when both are empty, and the drain loop treats null as nothing left to pop.
    /// </summary>
    private async Task<string> GetNextPageToCrawl(bool pop = false)
    {
        var sitemapUrl = await _redisScheduledPageCache.EnumerateIncludedSitemapPages().FirstOrDefaultAsync();
        if (sitemapUrl != default) return sitemapUrl;

        var anyUrl = await _redisScheduledPageCache.EnumerateIncludedExternalOrInternalPages().FirstOrDefaultAsync();
        if (anyUrl != default) return anyUrl;

        return default!;
    }

    private async Task<IEnumerable<TimeSpan>> GetPendingPageTimeToLive()
    {
        var db = _redisConnection.GetDatabase();
        // Fetches members whose score lies between the pending flag and just under the complete
        // flag, together with their scores.
        var items = await db.SortedSetRangeByScoreWithScoresAsync(_prefixedPageCacheSetName, HtmlDocumentQueue.PageCache_Crawl_Flag_Pending,
            HtmlDocumentQueue.PageCache_Crawl_Flag_Complete - 0.1D);
        var timestamp = DateTime.UtcNow.ToUnixTimestamp();
        // Keeps only scores more than one unit past the current timestamp and turns each remainder
        // into seconds. For example, at timestamp 1000 a score of 1060 gives 60 s, while 1001 is
        // dropped because it is not greater than 1001.
        return items.Select(f => f.Score).Where(f => f > timestamp + 1).Select(f => TimeSpan.FromSeconds(f - timestamp));
    }
}
