/*
 * Deletes the Redis data of one website audit crawl in three passes over a shared IDatabase. Keys
 * named by members of tracking sets go first, read with SSCAN, then a fixed list of exact keys,
 * then untracked keys found by SCAN pattern matching. Existence checks, SSCAN calls and deletes go
 * through one retry policy built in the constructor. Each pass checks the cancellation token and
 * returns early, and MEMORY PURGE runs only after every pass finishes.
 */
using Polly;
using Polly.Retry;
using Serilog;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using StackExchange.Redis;

namespace Dalrotix.Core.Caching;

public sealed class RedisCleaner
{
    private readonly ILogger _logger;
    private readonly IDatabase _database;
    private readonly IMainDatabaseSession _databaseSession;
    private readonly AsyncRetryPolicy _retryPolicy;

    public RedisCleaner(ILogger logger, IDatabase database, IMainDatabaseSession databaseSession)
    {
        _logger = logger;
        _database = database;
        _databaseSession = databaseSession;
        // Built once and reused by the existence checks, SSCAN calls and deletes below; the key
        // enumeration and the memory purge do not use it.
        _retryPolicy = RedisUtilities.GetAsyncRetryPolicy(3, nameof(RedisCleaner), _logger);
    }

    /// <summary>
    /// Runs the tracked, exact and pattern passes in order. A cancellation return or an exception
    /// leaves the method before the final memory purge, so the purge happens only after a full run.
    /// </summary>
    public async Task DeleteWebsiteAuditCrawlDataAsync(long websiteAuditCrawlId, CancellationToken cancellationToken)
    {
        _logger.Information("[RedisCleaner] Starting deletion for WebsiteAuditCrawlId: {Id}", websiteAuditCrawlId);

        try
        {
            // Exact keys, deleted after the SET-tracked keys below
            RedisKey[] exactKeys =
            [
                $"excluded_uri:{websiteAuditCrawlId}",
                $"scheduled_uri:{websiteAuditCrawlId}",
                $"progress:{websiteAuditCrawlId}",
                $"disallowed_set:{websiteAuditCrawlId}",
                $"disallowed_bloom:{websiteAuditCrawlId}",
                $"linkstats_set:{websiteAuditCrawlId}",
                $"links_set:{websiteAuditCrawlId}",
                $"links_bloom:{websiteAuditCrawlId}"
            ];

            // Delete the SET-tracked keys
            (string SetKey, string KeyPrefix)[] setTrackedKeys =
            [
                ($"linkstats_set:{websiteAuditCrawlId}", $"linkstats:{websiteAuditCrawlId}:"),
                ($"links_set:{websiteAuditCrawlId}", $"links:{websiteAuditCrawlId}:"),
                ($"disallowed_set:{websiteAuditCrawlId}", $"disallowed:{websiteAuditCrawlId}:")
            ];

            // For crawl 42, a member "abc" in links_set:42 stands for the key links:42:abc, which
            // the helper builds by appending the member to the prefix.
            foreach (var (setKey, keyPrefix) in setTrackedKeys)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // Returning here skips the remaining passes and the purge, and reports no
                    // error to the caller.
                    return;
                }

                // Runs before the exact-key pass, which also names these tracking sets, so each set
                // still lists its member keys when it is read here.
                await DeleteKeysByTrackingSetAsync(setKey, keyPrefix,
                    websiteAuditCrawlId,
                    cancellationToken);
            }

            // The three tracking sets in this list are normally already gone after the pass above,
            // so their existence checks come back false and they are left out of the delete.
            await DeleteExactKeysAsync(exactKeys, websiteAuditCrawlId, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Pattern-based deletions (expensive, but necessary for untracked keys)
            string[] patterns =
            [
                $"queue:{websiteAuditCrawlId}:*",
                $"page:{websiteAuditCrawlId}:*",
                $"crawled:{websiteAuditCrawlId}:*",
                $"stats:{websiteAuditCrawlId}:*",
                $"stats_current_id:{websiteAuditCrawlId}:*",
                $"progress:{websiteAuditCrawlId}:*"
            ];

            // progress:{id}:* needs the trailing colon, so it does not match the bare
            // progress:{id} key, which the exact pass removes.
            foreach (var pattern in patterns)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                await DeleteKeysByPatternWithScanAsync(pattern, websiteAuditCrawlId, cancellationToken);
            }

            _logger.Information("[RedisCleaner] Completed deletion for WebsiteAuditCrawlId: {Id}", websiteAuditCrawlId);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[RedisCleaner] Error deleting data for WebsiteAuditCrawlId: {Id}", websiteAuditCrawlId);
            // Rethrowing means the purge below is not reached on failure.
            throw;
        }

        await PurgeRedisMemory();
    }

    private async Task DeleteExactKeysAsync(RedisKey[] keys, long websiteAuditCrawlId,
        CancellationToken cancellationToken)
    {
        var existingKeys = new List<RedisKey>();

        foreach (var key in keys)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // One round trip per key. Only keys present at check time are deleted, so the logged
            // count matches what was found.
            var exists = await _retryPolicy.ExecuteAsync(() => _database.KeyExistsAsync(key));

            if (exists)
            {
                existingKeys.Add(key);
            }
        }

        if (existingKeys.Count > 0)
        {
            await _retryPolicy.ExecuteAsync(() => _database.KeyDeleteAsync(existingKeys.ToArray()));

            _logger.Information("[RedisCleaner] Deleted {Count} exact keys for WebsiteAuditCrawlId: {Id}",
                existingKeys.Count, websiteAuditCrawlId);
        }
    }

    private async Task DeleteKeysByTrackingSetAsync(string setKey, string keyPrefix, long websiteAuditCrawlId,
        CancellationToken cancellationToken)
    {
        // SSCAN starts at cursor 0 and the server returns 0 when the iteration is complete, which
        // ends the do-while loop.
        var cursor = 0L;
        var totalDeleted = 0;

        // Check if tracking SET exists
        var exists = await _retryPolicy.ExecuteAsync(() => _database.KeyExistsAsync(setKey));

        if (!exists)
        {
            return;
        }

        do
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The reply is a two-element array: the next cursor as a string and a page of members.
            // COUNT is only a hint for the page size.
            var result = await _retryPolicy.ExecuteAsync(() =>
                _database.ExecuteAsync("SSCAN", [setKey, cursor.ToString(), "COUNT", "50000"]));

            var scanResult = (RedisResult[])result!;
            cursor = long.Parse((string)scanResult[0]!);

            var members = (RedisResult[])scanResult[1]!;

            if (members.Length > 0)
            {
                var keysToDelete = members.Select(m => (RedisKey)(keyPrefix + (string)m!)).ToArray();

                var deleted = await _retryPolicy.ExecuteAsync(() =>
                    _database.KeyDeleteAsync(keysToDelete));

                totalDeleted += (int)deleted;
                // If the token is cancelled during the pause, Task.Delay throws
                // OperationCanceledException, which the caller's catch logs as an error and
                // rethrows.
                await Task.Delay(50, cancellationToken); // Brief pause between batches
            }
        }
        while (cursor != 0);

        // The set is removed only after a full iteration. An early return keeps it, so a later run
        // can still find the members it did not reach.
        await _retryPolicy.ExecuteAsync(() => _database.KeyDeleteAsync(setKey));

        _logger.Information("[RedisCleaner] Completed SET-based deletion: {Total} keys for {SetKey}",
            totalDeleted, setKey);
    }

    private async Task DeleteKeysByPatternWithScanAsync(string pattern, long websiteAuditCrawlId,
        CancellationToken cancellationToken)
    {
        try
        {
            // Keys are enumerated on the first endpoint the multiplexer reports, and only there.
            var server = _database.Multiplexer.GetServer(_database.Multiplexer.GetEndPoints().First());
            var totalDeleted = 0;

            // Collect keys in batches and delete immediately to avoid memory buildup
            var batch = new List<RedisKey>(10000);

            // The enumeration is lazy, with pages of 10000 fetched as the loop advances. Deleting
            // keys that were already returned does not disturb the scan.
            foreach (var key in server.Keys(_database.Database, pattern, pageSize: 10000))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Information("[RedisCleaner] Cancellation requested for pattern: {Pattern}", pattern);
                    return;
                }

                batch.Add(key);

                // Process batch when it reaches 10k keys
                if (batch.Count >= 10000)
                {
                    var deleted = await _retryPolicy.ExecuteAsync(() =>
                        _database.KeyDeleteAsync(batch.ToArray()));

                    totalDeleted += (int)deleted;
                    // The clear must stay after the awaited delete, because the retry lambda reads
                    // batch each time it runs.
                    batch.Clear(); // Clear immediately to free memory

                    await Task.Delay(50, cancellationToken); // Brief pause between batches
                }
            }

            // Delete any remaining keys in the final batch
            if (batch.Count > 0)
            {
                // Handles the remainder below 10000. For example, 23000 matches give two full
                // batches and a final one of 3000.
                var deleted = await _retryPolicy.ExecuteAsync(() =>
                    _database.KeyDeleteAsync(batch.ToArray()));

                totalDeleted += (int)deleted;
            }

            // Patterns with no matching keys produce no log entry.
            if (totalDeleted > 0)
            {
                _logger.Information(
                    "[RedisCleaner] Deleted {Count} keys for pattern {Pattern}, WebsiteAuditCrawlId: {Id}", totalDeleted,
                    pattern, websiteAuditCrawlId);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[RedisCleaner] Error deleting keys for pattern: {Pattern}, WebsiteAuditCrawlId: {Id}",
                pattern, websiteAuditCrawlId);

            throw;
        }
    }

    private async Task PurgeRedisMemory()
    {
        try
        {
            // Asks the Redis allocator to return freed memory. Errors are logged and swallowed, so
            // the cleanup still counts as successful when the purge fails.
            await _database.ExecuteAsync("MEMORY", ["PURGE"]);
        }
        catch (Exception e)
        {
            _logger.Error(e, "[RedisCleaner.PurgeRedisMemory] Error occurred whilst purging Redis memory");
        }
    }
}
