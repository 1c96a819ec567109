/*
 * Refreshes the Link table for one crawl: two SQL joins first fill URL ids, crawl statuses and
 * parent ids from UrlResource, then per-link statistics held in Redis are upserted row by row.
 * Execute resolves the Redis database and retry policy, then starts a producer that walks the
 * crawl's member set with SSCAN and pipelines one HGETALL per member through
 * FetchBatchPipelinedAsync. Each fetched batch goes through an unbounded channel to a single
 * consumer that upserts it on the session's connection. A four-permit semaphore shared by both
 * sides caps how many fetched batches wait unprocessed, and progress is reported in four steps.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using Dapper;
using Polly;
using Polly.Retry;
using StackExchange.Redis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.ObjectPool;
using Serilog;
using Dalrotix.Core.Caching;
using Dalrotix.Core.Monitoring;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Links.Caching;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Commands;

/// <summary>
/// Updates Links table from Redis LinkStats using SCAN + pipelined HGETALL + channel-based parallel processing
/// </summary>
public sealed class UpdateLinksFromLinkStatsInRedisCommand : ProcessDatabaseCommand
{
    /// <summary>
    /// Assigned in RedisDatabase rather than the constructor, so they are only set once Execute has
    /// called it.
    /// </summary>
    private IDatabase           _redisDatabase;
    private AsyncRetryPolicy    _retryPolicy;
    /// <summary>
    /// Supplies the crawl id that names the Redis set and hash keys, plus host, port and retry
    /// settings.
    /// </summary>
    private readonly LinkSchedulerRedisCacheOptions _options;

    public UpdateLinksFromLinkStatsInRedisCommand(
        LinkSchedulerRedisCacheOptions options,
        Action<string, int, int, int> message,
        CancellationToken cancellationToken)
        : base(message, cancellationToken) => _options = options;

    /// <summary>
    /// Takes the shared Redis database from the static provider and builds the retry policy used by
    /// the SSCAN calls; an exception here is logged as fatal and not rethrown, so Execute carries
    /// on.
    /// </summary>
    private void RedisDatabase()
    {
        Logger.Information("[UpdateLinksFromLinkStatsInRedisCommand.RedisDatabase] Attempting to initialize Redis connection");
        try
        {
            _redisDatabase = StaticServiceProvider.Common.RedisDatabase;
            _retryPolicy = _options.ConnectRetry.GetAsyncRetryPolicy("UpdateLinksFromLinkStatsInRedisCommand", Logger);
            Logger.Information("[UpdateLinksFromLinkStatsInRedisCommand.RedisDatabase] Successfully connected to Redis at {Host}:{Port} for link scheduler {WebsiteAuditCrawlId}",
                _options.Host, _options.Port, _options.WebsiteAuditCrawlId);
        }
        catch (Exception ex)
        {
            Logger.Fatal(ex, "[UpdateLinksFromLinkStatsInRedisCommand.RedisDatabase] Error initializing Redis database");
        }
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        Logger.Information("[UpdateLinksFromLinkStatsInRedisCommand.Execute] Starting execution for WebsiteAuditCrawlId: {WebsiteAuditCrawlId}", _options.WebsiteAuditCrawlId);
        RedisDatabase();

        // 1. Update direct FK values via SQL join
        SendMessage("Updating link crawl statuses", 1, 4);
        // Each link whose HrefHash matches a UrlResource UrlHash gets that resource's id and crawl
        // status, with a null status stored as 0; links with no match keep their values.
        Execute(databaseSession, @"UPDATE Link
                                       SET
                                       UrlId = UrlResource.Id,
                                       CrawlStatus = coalesce(UrlResource.CrawlStatus, 0)
                                       FROM UrlResource
                                       WHERE HrefHash = UrlResource.UrlHash");

        // 2. Update ParentUrlId via SQL join
        SendMessage("Updating link paths", 2, 4);
        // Fills ParentUrlId the same way, matching ParentUrlHash against UrlResource.UrlHash.
        Execute(databaseSession, @"UPDATE Link
                                       SET
                                       ParentUrlId = u.Id
                                       FROM UrlResource u
                                       WHERE u.UrlHash = Link.ParentUrlHash");

        // 3. Pipelined SCAN + HGETALL + channel-based parallel processing
        SendMessage("Updating link metrics", 3, 4);
        // With crawl id 42 the set is "linkstats_set:42", and member 1001 maps to the hash
        // "linkstats:42:1001".
        var setKey = $"linkstats_set:{_options.WebsiteAuditCrawlId}";
        var keyPrefix = $"linkstats:{_options.WebsiteAuditCrawlId}:";
        Logger.Information("[UpdateLinksFromLinkStatsInRedisCommand.Execute] Using pipelined SSCAN on {SetKey} for audit-isolated iteration", setKey);

        // Execute is synchronous, so the async pipeline is blocked on here; Wait throws
        // OperationCanceledException if the token is cancelled, and faults from inside arrive
        // wrapped in an AggregateException.
        Task.Run(async () =>
        {
            // One connection is shared by the consumer, which upserts one batch at a time.
            var connection = databaseSession.GetDbConnection();
            // When a row conflicts on a unique key it is replaced whole, so every listed column
            // takes the value read from Redis.
            const string upsertSql = @"INSERT OR REPLACE INTO Link
                (HrefHash, UrlId, CrawlStatus, LinkPosition, ParentUrlHash, ParentUrlId, AnchorText,
                 IsContextualNav, ContextualNavData, ContextualNavDataHash, Ctas, Depth, FollowStatus, Path,
                 TotalOccurrencesInLinks, UniqueOccurrencesInLinks, AggregateLinkWeightOutbound, AggregateLinkWeightInbound)
                VALUES (@HrefHash, @UrlId, @CrawlStatus, @LinkPosition, @ParentUrlHash, @ParentUrlId, @AnchorText,
                        @IsContextualNav, @ContextualNavData, @ContextualNavDataHash, @Ctas, @Depth, @FollowStatus, @Path,
                        @TotalOccurrencesInLinks, @UniqueOccurrencesInLinks, @AggregateLinkWeightOutbound, @AggregateLinkWeightInbound)";

            var pipelineToken = CancellationToken;
            // Capacity is unbounded because back-pressure comes from the semaphore, not the
            // channel; there is exactly one reader, the consumer below.
            var batchChannel = Channel.CreateUnbounded<PipelinedBatchResult>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });
            // The producer takes a permit before each fetch; it goes back on an empty batch, on
            // failure, or once the consumer has upserted that batch, so at most four batches are
            // fetched but not yet written.
            var semaphore = new SemaphoreSlim(4, 4);

            // Producer: SSCAN + pipelined HGETALL over bounded set (no cross-audit bleed)
            var producerTask = Task.Run(async () =>
            {
                // SSCAN starts at cursor 0, and the loop stops when the server hands back 0 again.
                long cursor = 0;
                
                try
                {
                    do
                    {
                        if (pipelineToken.IsCancellationRequested)
                            break;

                        // Sits outside the try, so a cancellation here leaves without a permit to
                        // return; the finally still completes the channel.
                        await semaphore.WaitAsync(pipelineToken);
                        try
                        {
                            // The count of 50000 is only a hint to SSCAN, so a batch can hold more
                            // or fewer members.
                            var result = await FetchBatchPipelinedAsync(cursor, setKey, keyPrefix, scanCount: 50000);
                            cursor = result.Cursor;
                            
                            // A non-empty batch passes its permit to the consumer, which releases
                            // it after upserting.
                            if (result.Tasks.Count > 0)
                                await batchChannel.Writer.WriteAsync(result, pipelineToken);
                            else
                                semaphore.Release();
                        }
                        catch (OperationCanceledException) when (pipelineToken.IsCancellationRequested)
                        {
                            // On cancellation the permit is returned and the scan stops early.
                            semaphore.Release();
                            break;
                        }
                        catch
                        {
                            // Other failures return the permit and rethrow, faulting the producer
                            // task that is awaited at the end.
                            semaphore.Release();
                            throw;
                        }
                    } while (cursor != 0);
                }
                finally
                {
                    // Completing the writer ends ReadAllAsync, letting the consumer finish;
                    // TryComplete does nothing if the writer is already complete.
                    batchChannel.Writer.TryComplete();
                }
            }, pipelineToken);

            // Consumer: upserts
            await Parallel.ForEachAsync(batchChannel.Reader.ReadAllAsync(pipelineToken),
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = 1,
                    CancellationToken = pipelineToken
                },
                async (item, ct) =>
                {
                    // MaxDegreeOfParallelism is 1, so only one batch is upserted at a time and the
                    // shared connection is never used by two commands at once.
                    try
                    {
                        foreach (var (urlValue, hashTask) in item.Tasks)
                        {
                            // The batch was already sent, so each await just collects its reply in
                            // member order.
                            var entries = await hashTask;
                            var dbEntry = entries.ToLinkStatsDb(Logger);

                            var command = new CommandDefinition(
                                commandText: upsertSql,
                                parameters: new
                                {
                                    dbEntry.HrefHash,
                                    dbEntry.UrlId,
                                    dbEntry.CrawlStatus,
                                    dbEntry.LinkPosition,
                                    dbEntry.ParentUrlHash,
                                    dbEntry.ParentUrlId,
                                    dbEntry.AnchorText,
                                    dbEntry.IsContextualNav,
                                    dbEntry.ContextualNavData,
                                    dbEntry.ContextualNavDataHash,
                                    dbEntry.Ctas,
                                    dbEntry.Depth,
                                    dbEntry.FollowStatus,
                                    dbEntry.Path,
                                    dbEntry.TotalOccurrencesInLinks,
                                    dbEntry.UniqueOccurrencesInLinks,
                                    dbEntry.AggregateLinkWeightOutbound,
                                    dbEntry.AggregateLinkWeightInbound
                                },
                                cancellationToken: ct);

                            // Each link is a separate statement, with no transaction opened here.
                            await connection.ExecuteAsync(command);
                        }
                    }
                    finally
                    {
                        // The permit is returned even when an upsert throws, so the producer
                        // cannot stay blocked on the semaphore.
                        semaphore.Release();
                    }
                });

            // Awaited after the consumer drains the channel, which brings out any exception the
            // producer threw.
            await producerTask;
        }).Wait(CancellationToken);
        
        SendMessage("Completed link metrics", 4, 4);
        Logger.Information("[UpdateLinksFromLinkStatsInRedisCommand.Execute] Completed execution for WebsiteAuditCrawlId: {WebsiteAuditCrawlId}",
            _options.WebsiteAuditCrawlId);
    }

    /// <summary>
    /// Scans a bounded per-audit set with explicit COUNT, fires pipelined HGETALL commands for each batch, then awaits all.
    /// </summary>
    private async Task<PipelinedBatchResult> FetchBatchPipelinedAsync(long cursor, string setKey, string keyPrefix, int scanCount)
    {
        // Only the SSCAN runs under the retry policy; its reply is a two-element array of the next
        // cursor as text and the member list.
        var scanResult = await _retryPolicy.ExecuteAsync(async () =>
            await _redisDatabase.ExecuteAsync("SSCAN", setKey, cursor.ToString(), "COUNT", scanCount.ToString()));

        // Returning cursor 0 makes the producer loop stop.
        if (scanResult.IsNull)
        {
            Logger.Warning("[UpdateLinksFromLinkStatsInRedisCommand.FetchBatchPipelinedAsync] SSCAN returned null result");
            return new PipelinedBatchResult(0, []);
        }

        var result = (RedisResult[])scanResult;
        // A malformed reply is treated like the end of the scan by returning cursor 0.
        if (result is null || result.Length < 2 || result[0].IsNull || result[0].Length == 0 || result[1].IsNull)
        {
            Logger.Warning("[UpdateLinksFromLinkStatsInRedisCommand.FetchBatchPipelinedAsync] SSCAN returned incomplete result");
            return new PipelinedBatchResult(0, []);
        }

        // For example, "17" continues the scan from cursor 17, while "0" ends it.
        var nextCursor = long.Parse((string)result[0]);
        var membersBatch = (RedisResult[])result[1];
        if (membersBatch is null)
        {
            Logger.Warning("[UpdateLinksFromLinkStatsInRedisCommand.FetchBatchPipelinedAsync] SSCAN returned null members batch");
            // The cursor is kept, so the scan continues past a null member list.
            return new PipelinedBatchResult(nextCursor, []);
        }
        
        // SSCAN may return no members with a non-zero cursor, so an empty batch does not end the
        // scan.
        if (membersBatch.Length == 0)
            return new PipelinedBatchResult(nextCursor, []);

        // Fire all HGETALLs in a single pipelined batch
        var batch = _redisDatabase.CreateBatch();
        var pipelinedTasks = new List<(long UrlValue, Task<HashEntry[]> Task)>(membersBatch.Length);
        
        foreach (var member in membersBatch)
        {
            // Each set member must be integer text, since it is cast to long and used to build the
            // hash key.
            var urlValue = (long)member;
            var redisKey = $"{keyPrefix}{urlValue}";
            pipelinedTasks.Add((urlValue, batch.HashGetAllAsync(redisKey)));
        }
        
        // Sends all queued HGETALL commands together; the tasks are left pending for the consumer
        // to await.
        batch.Execute(); // Send all commands together

        return new PipelinedBatchResult(nextCursor, pipelinedTasks);
    }

    /// <summary>
    /// Carries the cursor for the next SSCAN and the pending HGETALL task for each member.
    /// </summary>
    private record PipelinedBatchResult(long Cursor, List<(long UrlValue, Task<HashEntry[]> Task)> Tasks);
}
