/*
 * Drives the removal of cached Redis data for website audit crawls from RedisDeletion rows in the
 * main database. A hosted service waits 30 seconds after start and runs a one-time backfill of
 * missing deletion rows, guarded by a persisted settings flag. It then checks at once and every
 * five minutes, merging the missing and pending queries by crawl id and processing each due item.
 * Each item is stamped with DeletingAt, its crawl data is removed through RedisCleaner, and it is
 * then stamped with DeletedAt. A DeletingAt older than 24 hours is cleared so the item is retried.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrotix.Core.Data;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using StackExchange.Redis;
using Serilog;
using Dalrotix.Core.Caching.Commands;
using Dalrotix.Core.Caching.Queries;

namespace Dalrotix.Core.Caching;

/// <summary>
/// Row model for one scheduled removal: DeleteAt is the earliest time it may run, DeletingAt is
/// stamped when an attempt starts and DeletedAt when an attempt finishes.
/// </summary>
public sealed class RedisDeletion
{
    public int Id { get; set; }

    public long WebsiteAuditCrawlId { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime DeleteAt { get; set; }

    public DateTime? DeletingAt { get; set; }

    public DateTime? DeletedAt { get; set; }
    
    public bool IsDeleted { get; set; }
}

public sealed class RedisDeletionBackgroundService : BackgroundService
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Period of the PeriodicTimer in ExecuteAsync, and the value logged at start.
    /// </summary>
    private const int NumberOfMinutesToCheckForRedisDeletions = 5;

    public ILokiLogger Logger { get; set; }

    /// <summary>
    /// Hosted services are singletons, so the logger is resolved from a short-lived scope and kept
    /// after that scope is disposed. Any resolution failure is wrapped in
    /// InvalidOperationException, so the host fails while building the service.
    /// </summary>
    public RedisDeletionBackgroundService(IServiceScopeFactory serviceScopeFactory)
    {
        ArgumentNullException.ThrowIfNull(serviceScopeFactory, nameof(serviceScopeFactory));
        _serviceScopeFactory = serviceScopeFactory;
        
        try
        {
            using var scope = _serviceScopeFactory.CreateScope();
            Logger = scope.ServiceProvider.GetRequiredService<ILokiLogger>();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Failed to resolve required dependencies for RedisDeletionBackgroundService", ex);
        }
    }

    /// <summary>
    /// The flag is set and saved only after AddRecords returns, so if AddRecords throws the flag
    /// stays false and the backfill runs again on the next start. Such an exception reaches the
    /// outer catch in ExecuteAsync, which logs it as fatal and rethrows.
    /// </summary>
    private void AddMissingRedisDeletionRecords(CancellationToken stoppingToken)
    {
        var mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
        var settingsService = StaticServiceProvider.Common.SettingsHelper;
        if (!settingsService.Settings.AddedMissingRedisDeletionRecords)
        {
            Logger.Information("[RedisDeletionBackgroundService.StartAsync] Missing Redis Deletion Service - Adding missing records");
            var missingRedisDeletionService = new MissingRedisDeletionService(Logger, mainDatabaseSession);
            missingRedisDeletionService.AddRecords(stoppingToken);
                
            settingsService.Settings.AddedMissingRedisDeletionRecords = true;
            settingsService.Save(settingsService.Settings);
        }
        else
        {
            Logger.Information("[RedisDeletionBackgroundService.StartAsync] Missing Redis Deletion Service - Already added missing records");
        }
    }


    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Returns control to the host at once, so the synchronous backfill below does not hold up
        // host startup.
        await Task.Yield();

        try
        {
            Logger.Information("[RedisDeletionBackgroundService.ExecuteAsync] Redis Deletion Service Started with check interval of {IntervalMinutes} minutes",
                NumberOfMinutesToCheckForRedisDeletions);
            
            // Wait before adding missing Redis deletion records - seems to crash on app startup if we're updating a huge amount
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            // Runs once per start, before the timer loop, so the first check already sees any
            // backfilled rows.
            AddMissingRedisDeletionRecords(stoppingToken);

            // The do-while runs one check straight after the backfill and then one per tick. If a
            // check takes longer than five minutes, the missed tick makes the next wait finish
            // immediately. Errors inside a check are logged and the loop goes on; cancellation
            // ends it through the filtered catch below.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(NumberOfMinutesToCheckForRedisDeletions));
            do
            {
                try
                {
                    await ProcessPendingDeletions(stoppingToken);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[RedisDeletionBackgroundService.ExecuteAsync] Error occurred during periodic Redis deletion check");
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken) && !stoppingToken.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Expected when cancellation is requested
        }
        catch (Exception ex)
        {
            Logger.Fatal(ex, "[RedisDeletionBackgroundService.ExecuteAsync] Critical error in Redis Deletion Service execution");
            throw;
        }
        finally
        {
            Logger.Information("[RedisDeletionBackgroundService.ExecuteAsync] Redis Deletion Service stopped");
        }
    }

    /// <summary>
    /// Every exception, including query and Redis resolution failures, is logged here and not
    /// rethrown, so one bad run never stops the timer loop.
    /// </summary>
    private async Task ProcessPendingDeletions(CancellationToken cancellationToken)
    {
        try
        {
            var mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
            
            // Get all items that need to be deleted
            var missingRedisDeletions = mainDatabaseSession.Query(new FetchMissingRedisDeletionsQuery());
            var pendingRedisDeletions = mainDatabaseSession.Query(new FetchPendingRedisDeletionsQuery());
            
            // Combine two lists and deduplicate (in case they overlap)
            if (missingRedisDeletions.Count == 0 && pendingRedisDeletions.Count == 0)
            {
                return;
            }

            // Merging by crawl id happens only when both lists have items; then the missing row
            // wins. Missing crawl ids {7, 9} and pending {9, 12} give {7, 9, 12}, with crawl 9
            // taken from the missing list. If only the missing list has items, it is used as it
            // is.
            if (missingRedisDeletions.Count > 0 && pendingRedisDeletions.Count > 0)
            {
                foreach (var missingDeletion in missingRedisDeletions)
                {
                    Logger.Information("[RedisDeletionBackgroundService.ProcessPendingDeletions] Missing redis deletion record for WebsiteAuditCrawlId {CrawlId} - DeletionId {DeletionId}",
                        missingDeletion.WebsiteAuditCrawlId, missingDeletion.Id);
                }
                
                // Deduplicate in place: add items from pending that aren't already in missing
                var existingCrawlIds = missingRedisDeletions.Select(d => d.WebsiteAuditCrawlId).ToHashSet();
                missingRedisDeletions.AddRange(pendingRedisDeletions.Where(p => !existingCrawlIds.Contains(p.WebsiteAuditCrawlId)));
            }
            else if(missingRedisDeletions.Count == 0)
            {
                // The missing list is empty here, so it simply becomes a copy of the pending list.
                missingRedisDeletions.AddRange(pendingRedisDeletions);
            }
            
            
            
            using var scope = _serviceScopeFactory.CreateScope();
            // Resolved per run from a new scope; the service is registered as a singleton by
            // AddRedisCache.
            var redis = scope.ServiceProvider.GetRequiredService<IDatabase>();
            var redisCleaner = new RedisCleaner(Logger, redis, mainDatabaseSession);

            Logger.Information("[RedisDeletionBackgroundService.ProcessPendingDeletions] Processing {Count} pending Redis deletions",
                missingRedisDeletions.Count);

            int processedCount = 0;
            int errorCount = 0;
            
            // Cancellation is checked only between items, so an item already started runs to the
            // end of its own steps.
            foreach (var pendingDeletion in missingRedisDeletions)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // Skip deletions that are not yet due
                    if (pendingDeletion.DeleteAt > DateTime.Now)
                    {
                        continue;
                    }

                    // Skip deletions already in progress, unless stuck in "deleting" state for too long (more than 24 hours)
                    if (pendingDeletion.DeletingAt.HasValue)
                    {
                        // Uses local DateTime.Now, like the stamps written in
                        // ProcessSingleDeletion. For a DeletingAt of 10:00, a check at 09:00 the
                        // next day (23 hours) skips the item, and a check at 11:00 (25 hours)
                        // resets it.
                        if ((DateTime.Now - pendingDeletion.DeletingAt.Value).TotalHours <= 24)
                        {
                            continue;
                        }

                        Logger.Warning("[RedisDeletionBackgroundService.ProcessPendingDeletions] RedisDeletion {Id} for WebsiteAuditCrawlId {CrawlId} - was stuck deleting (DeletingAt: {DeletingAt}), resetting to retry", 
                            pendingDeletion.Id, pendingDeletion.WebsiteAuditCrawlId, pendingDeletion.DeletingAt);
                        
                        mainDatabaseSession.ExecuteCommand(new ResetRedisDeletionDeletingAtCommand(pendingDeletion.Id));
                        // Keeps the in-memory row in step with the reset database row.
                        pendingDeletion.DeletingAt = null;
                    }

                    await ProcessSingleDeletion(redisCleaner, pendingDeletion, mainDatabaseSession, cancellationToken);
                    // ProcessSingleDeletion logs its own errors without rethrowing, so failed
                    // Redis removals still count here. errorCount only rises for failures in the
                    // reset step above.
                    processedCount++;

                    // Yield periodically between deletions to not overwhelm Redis
                    if (processedCount % 10 == 0)
                    {
                        // With processedCount at 10, 20, 30 and so on, the loop yields once
                        // between items.
                        await Task.Yield();
                    }
                }
                catch (Exception ex)
                {
                    errorCount++;
                    Logger.Error(ex, "[RedisDeletionBackgroundService.ProcessPendingDeletions] Error processing RedisDeletion {Id} for WebsiteAuditCrawlId {CrawlId}",
                        pendingDeletion.Id, pendingDeletion.WebsiteAuditCrawlId);
                }
            }

            // Runs where every item was skipped as not due or still in progress log no summary.
            if (processedCount > 0)
            {
                Logger.Information("[RedisDeletionBackgroundService.ProcessPendingDeletions] Completed Redis deletion processing: {ProcessedCount} processed, {ErrorCount} errors",
                    processedCount, errorCount);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[RedisDeletionBackgroundService.ProcessPendingDeletions] Error deleting Redis deletion records");
        }
    }

    /// <summary>
    /// DeletingAt is written before the Redis work, so later checks skip this item for 24 hours
    /// while it runs. If the removal throws, DeletedAt is never written and the item is picked up
    /// again once that window has passed. Argument checks throw to the caller, but every other
    /// exception is logged here.
    /// </summary>
    private async Task ProcessSingleDeletion(RedisCleaner redisCleaner, RedisDeletion deletion, IMainDatabaseSession mainDatabaseSession, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(deletion, nameof(deletion));
        ArgumentNullException.ThrowIfNull(mainDatabaseSession, nameof(mainDatabaseSession));

        try
        {
            // First, mark the record as being deleted
            mainDatabaseSession.ExecuteCommand(new UpdateRedisDeletionDeletingAtCommand(deletion.Id, DateTime.Now));

            Logger.Information("[RedisDeletionBackgroundService.ProcessSingleDeletion] Deleting website audit crawl data for WebsiteAuditCrawlId: {WebsiteAuditCrawlId}",
                deletion.WebsiteAuditCrawlId);

            await redisCleaner.DeleteWebsiteAuditCrawlDataAsync(deletion.WebsiteAuditCrawlId, cancellationToken);

            // Mark as completed
            mainDatabaseSession.ExecuteCommand(new UpdateRedisDeletionDeletedAtCommand(deletion.Id, DateTime.Now));

            Logger.Information("[RedisDeletionBackgroundService.ProcessSingleDeletion] Successfully completed Redis deletion for DeletionId: {DeletionId}, WebsiteAuditCrawlId: {WebsiteAuditCrawlId}",
                deletion.Id, deletion.WebsiteAuditCrawlId);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[RedisDeletionBackgroundService.ProcessSingleDeletion] Error during Redis deletion processing for DeletionId: {DeletionId}, WebsiteAuditCrawlId: {WebsiteAuditCrawlId}",
                deletion.Id, deletion.WebsiteAuditCrawlId);
        }
    }
}
