/*
 * Deletes the export files of finished website audit crawls once they are more than sixty days
 * old. The hosted service waits an initial delay, runs one cleanup pass, and then runs another
 * pass every fifteen minutes until it is stopped. Each pass queries the main database for finished
 * crawls past the cutoff. It deletes every file under each crawl's exports directory and then
 * removes subdirectories left empty. Errors during a pass are logged and swallowed, so the timer
 * keeps running, and the logger and config are resolved once in the constructor.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.WebsiteAuditor.Auditing;

/// <summary>
/// Background service responsible for deleting export files from old website audit crawls.
/// Runs periodically and removes export files from crawls older than the threshold.
/// </summary>
public sealed class ExportDeletionHostedService : BackgroundService
{
    /// <summary>
    /// Kept from construction, where it supplies the temporary scope used to resolve the logger and
    /// config.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;

    /// <summary>
    /// With these values the first pass starts five minutes after startup, and later passes start
    /// fifteen minutes after the previous wait ends.
    /// </summary>
    private const int InitialDelayMinutes = 5;
    private const int MinutesToCheckForOldExports = 15;
    /// <summary>
    /// A crawl qualifies when its finish date, or its creation date if it has no finish date, is
    /// more than this many days before now.
    /// </summary>
    private const int ExportDeletionAgeThresholdDays = 60;

    public ILokiLogger Logger { get; set; }
    public DalrotixConfig DalrotixConfig { get; set; }

    /// <summary>
    /// Initializes a new instance of the ExportDeletionHostedService.
    /// </summary>
    /// <param name="serviceScopeFactory">Factory for creating service scopes</param>
    public ExportDeletionHostedService(IServiceScopeFactory serviceScopeFactory)
    {
        ArgumentNullException.ThrowIfNull(serviceScopeFactory);

        _serviceScopeFactory = serviceScopeFactory;

        try
        {
            // The scope is disposed when this try block ends, but the resolved instances stay in
            // the properties.
            using var scope = _serviceScopeFactory.CreateScope();
            Logger = scope.ServiceProvider.GetRequiredService<ILokiLogger>();
            DalrotixConfig = scope.ServiceProvider.GetRequiredService<DalrotixConfig>();
        }
        catch (Exception ex)
        {
            // Wrapping the failure makes a missing registration stop the service at construction
            // instead of on the first pass.
            throw new InvalidOperationException("Failed to resolve required dependencies for ExportDeletionHostedService", ex);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Forces the first await to complete asynchronously, so the host's startup is not held
            // up by the synchronous part of this method.
            await Task.Yield();
            Logger.Information(
                "[ExportDeletionHostedService.ExecuteAsync] Export Delete Service Started with initial delay of {InitialDelayMinutes} minutes, check interval of {IntervalMinutes} minutes and deletion threshold of {DaysThreshold} days (Finished crawls only)",
                InitialDelayMinutes, MinutesToCheckForOldExports, ExportDeletionAgeThresholdDays);

            try
            {
                // This timer only provides the initial delay, and the break below limits it to a
                // single pass.
                using var firstCallTimer = new PeriodicTimer(TimeSpan.FromMinutes(InitialDelayMinutes));

                // If the service stops during the delay, the cancellation is caught by the inner
                // handler below. The next wait then throws again and leaves through the outer
                // cancellation filter.
                while (await firstCallTimer.WaitForNextTickAsync(stoppingToken) && !stoppingToken.IsCancellationRequested)
                {
                    await DeleteOldExportsAsync(stoppingToken);
                    Logger.Information("[ExportDeletionHostedService.ExecuteAsync] Completed initial export deletion check");
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[ExportDeletionHostedService.ExecuteAsync] Error occurred during initial export deletion check");
            }

            Logger.Information("[ExportDeletionHostedService.ExecuteAsync] Starting export deletion timer");

            // The periodic interval starts counting only after the initial pass has finished.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(MinutesToCheckForOldExports));

            while (await timer.WaitForNextTickAsync(stoppingToken) && !stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await DeleteOldExportsAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[ExportDeletionHostedService.ExecuteAsync] Error occurred during periodic export deletion check");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            // Any exception other than stop-time cancellation or disposal is logged and rethrown,
            // which ends the service.
            Logger.Fatal(ex, "[ExportDeletionHostedService.ExecuteAsync] Critical error in Export Delete Service execution");
            throw;
        }
        finally
        {
            // Runs on every exit path, including a normal stop.
            Logger.Information("[ExportDeletionHostedService.ExecuteAsync] Export Delete Service stopped");
        }
    }

    /// <summary>
    /// Deletes export files from website audit crawls older than the threshold
    /// </summary>
    private async Task DeleteOldExportsAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The cutoff is taken from local time and used both in the SQL filter and in the
            // in-memory check below.
            var cutoffDate = DateTime.Now.AddDays(-ExportDeletionAgeThresholdDays);
            Logger.Information("[ExportDeletionHostedService.DeleteOldExportsAsync] Checking for exports older than {CutoffDate} with Status = Finished", cutoffDate);

            var finishedWebsiteAuditCrawls = FetchFinishedWebsiteAuditCrawls(cutoffDate);
            // Nothing to do, so the pass returns without logging a summary.
            if (finishedWebsiteAuditCrawls == null || !finishedWebsiteAuditCrawls.Any())
            {
                return;
            }

            var processedCount = 0;
            var deletedExportsCount = 0;

            foreach (var crawl in finishedWebsiteAuditCrawls)
            {
                if (stoppingToken.IsCancellationRequested)
                {
                    Logger.Information("[ExportDeletionHostedService.DeleteOldExportsAsync] Cancellation requested, stopping export deletion process");
                    return;
                }

                // Uses the same fallback as the SQL condition, so a crawl without a finish date is
                // judged by its creation date.
                var crawlDate = crawl.Finished ?? crawl.Created;

                // Re-applies the cutoff to the rows the query returned. Only crawls that pass this
                // check are processed and counted.
                if (crawlDate < cutoffDate)
                {
                    // Counts only crawls whose exports directory held files when this pass looked.
                    if (DeleteCrawlExports(crawl))
                    {
                        deletedExportsCount++;
                    }

                    processedCount++;

                    // Yields after every 50 processed crawls (50, 100, ...), because the file
                    // deletions run synchronously.
                    if (processedCount % 50 == 0)
                    {
                        await Task.Yield();
                    }
                }
            }

            // Every pass re-queries all old crawls, and already-emptied ones report false, so the
            // summary is logged only when files were actually found.
            if (deletedExportsCount > 0)
            {
                Logger.Information("[ExportDeletionHostedService.DeleteOldExportsAsync] Completed export deletion: processed {ProcessedCount} old finished crawls, deleted exports from {DeletedCount} crawls", 
                    processedCount, deletedExportsCount);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[ExportDeletionHostedService.DeleteOldExportsAsync] Error occurred during export deletion process");
            throw;
        }
    }

    /// <summary>
    /// Fetches finished website audit crawls older than the specified date
    /// </summary>
    private static System.Collections.Generic.IList<WebsiteAuditCrawl> FetchFinishedWebsiteAuditCrawls(DateTime cutoffDate)
    {
        // Selects finished crawls whose finish date is before the cutoff, or whose finish date is
        // null and creation date is before it, newest Id first.
        const string queryFinishedAuditCrawlsOlderThanDate = @"SELECT * FROM WebsiteAuditCrawl
WHERE Status = @Status
AND (Finished < @CutoffDate OR (Finished IS NULL AND Created < @CutoffDate))
ORDER BY Id DESC";

        using var mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
        var commandDefinition = new CommandDefinition(queryFinishedAuditCrawlsOlderThanDate,
            new { Status = WebsiteAuditorStatus.Finished, CutoffDate = cutoffDate });

        var results = mainDatabaseSession.Query<WebsiteAuditCrawl>(commandDefinition);
        // Materialising the list here reads all rows before the session is disposed at the end of
        // the method.
        return results?.ToList();
    }

    /// <summary>
    /// Deletes all export files for a specific website audit crawl
    /// </summary>
    /// <param name="crawl">The crawl to delete exports for</param>
    /// <returns>True if operation completed successfully, false otherwise</returns>
    private bool DeleteCrawlExports(WebsiteAuditCrawl crawl)
    {
        ArgumentNullException.ThrowIfNull(crawl, nameof(crawl));

        // Crawls without a data path are skipped and not counted as deleted.
        if (crawl.DataDirectoryPath.IsNullOrEmpty())
        {
            return false;
        }

        var exportsDirectory = System.IO.Path.Combine(crawl.DataDirectoryPath, "exports");

        if (!System.IO.Directory.Exists(exportsDirectory))
        {
            return false;
        }

        try
        {
            // The search covers nested folders, so exports in subdirectories are deleted too.
            var files = System.IO.Directory.GetFiles(exportsDirectory, "*.*", System.IO.SearchOption.AllDirectories);

            if (files.Length == 0)
            {
                // An existing but empty exports folder returns false, which keeps already-cleaned
                // crawls out of later counts.
                return false;
            }

            Logger.Information("[ExportDeletionHostedService.DeleteCrawlExports] Deleting {FileCount} export files for crawl {CrawlId} dated {CrawlDate}",
                files.Length, crawl.Id, crawl.Finished ?? crawl.Created);

            foreach (var file in files)
            {
                try
                {
                    System.IO.File.Delete(file);
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted is only warned about, and the loop continues
                    // with the remaining files.
                    Logger.Warning(ex, "[ExportDeletionHostedService.DeleteCrawlExports] Failed to delete export file {FilePath}", file);
                }
            }

            // Try to delete empty directories
            TryDeleteEmptyDirectories(exportsDirectory);
            // Reports success even if some individual files could not be deleted.
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[ExportDeletionHostedService.DeleteCrawlExports] Error deleting exports for crawl {CrawlId}: {ExportsDirectory}",
                crawl.Id, exportsDirectory);
            // Reaching here means listing the files failed, so the crawl is not counted.
            return false;
        }
    }

    /// <summary>
    /// Attempts to delete empty directories from the deepest nesting level upward.
    /// This is a best-effort cleanup operation and will fail silently if directories aren't empty.
    /// </summary>
    /// <param name="exportsDirectory">The base exports directory to clean up</param>
    private static void TryDeleteEmptyDirectories(string exportsDirectory)
    {
        // This check sits outside the try block, so a null or empty path throws to the caller
        // instead of being ignored.
        ArgumentException.ThrowIfNullOrEmpty(exportsDirectory, nameof(exportsDirectory));
        
        try
        {
            if (!System.IO.Directory.Exists(exportsDirectory))
            {
                return;
            }

            // Delete empty directories that are no longer used
            foreach (var directory in System.IO.Directory.GetDirectories(exportsDirectory, "*", System.IO.SearchOption.AllDirectories)
                         .OrderByDescending(d => d.Length)) // Delete from the deepest nested directories first
            {
                try
                {
                    // A longer path is checked first, so a nested folder such as exports/a/b is
                    // removed before exports/a. That lets exports/a be found empty afterward; the
                    // exports folder itself is never listed and stays.
                    if (!System.IO.Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        // Non-recursive delete, so a folder that gained entries since the check
                        // makes this throw, and the exception is ignored.
                        System.IO.Directory.Delete(directory);
                    }
                }
                catch (Exception)
                {
                    // Ignore failure to delete
                }
            }
        }
        catch (Exception)
        {
            // Ignore failure to delete
        }
    }
}
