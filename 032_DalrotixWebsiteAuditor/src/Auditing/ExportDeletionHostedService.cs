/*
 * Runs in the background and periodically deletes export files from the data directories of
 * finished audit crawls older than 60 days. ExecuteAsync waits five minutes and runs one pass,
 * then runs another pass every fifteen minutes until the host stops. Each pass loads matching
 * crawls from the main database and checks each date against the cutoff again. It then deletes
 * every file under the crawl's "exports" folder and removes any subfolders left empty. Errors in
 * single files, folders or whole passes are logged or ignored, so the loop keeps running.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;

namespace Dalrotix.WebsiteAuditor.Auditing;

public sealed class ExportDeletionHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private const int InitialDelayMinutes = 5;
    private const int MinutesToCheckForOldExports = 15;
    /// <summary>
    /// A crawl is old when its date is earlier than now minus this many days: one finished 61 days
    /// ago is cleaned, one finished 59 days ago is skipped.
    /// </summary>
    private const int ExportDeletionAgeThresholdDays = 60;
    /// <summary>
    /// Bound to this type's context in the constructor; every later log call uses it.
    /// </summary>
    private ILogger _logger;

    public ILokiLogger Logger { get; set; }
    
    public DalrotixConfig DalrotixConfig { get; set; }

    public ExportDeletionHostedService(IServiceScopeFactory serviceScopeFactory)
    {
        ArgumentNullException.ThrowIfNull(serviceScopeFactory);

        _serviceScopeFactory = serviceScopeFactory;

        try
        {
            // The scope is disposed when the try block ends, while the references resolved from it
            // stay in the properties and field.
            using var scope = _serviceScopeFactory.CreateScope();
            Logger = scope.ServiceProvider.GetRequiredService<ILokiLogger>();
            _logger = Logger.ForContext(GetType());
            DalrotixConfig = scope.ServiceProvider.GetRequiredService<DalrotixConfig>();
        }
        catch (Exception ex)
        {
            // Any resolution failure is wrapped, so building the service fails with this message.
            throw new InvalidOperationException("Failed to resolve required dependencies for ExportDeletionHostedService", ex);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Explicitly yield to free up the calling thread.
            // This method contains an asynchronous disposal operation (PeriodicTimer.WaitForNextTickAsync)
            // which must run on a thread pool thread, not the calling thread.
            await Task.Yield();
            
            _logger.Information("Export Delete Service Started with initial delay of {InitialDelayMinutes} minutes, check interval of {IntervalMinutes} minutes and deletion threshold of {DaysThreshold} days (Finished crawls only)",
                InitialDelayMinutes, MinutesToCheckForOldExports, ExportDeletionAgeThresholdDays);

            // Wait for initial delay before first run
            try
            {
                // The first tick comes after five minutes, and the break below lets the body run
                // at most once, so this acts as a one-shot delay.
                using var firstCallTimer = new PeriodicTimer(TimeSpan.FromMinutes(InitialDelayMinutes));
                // Cancellation during this wait throws OperationCanceledException, which the inner
                // catch logs as an error. The next WaitForNextTickAsync then throws again with the
                // cancelled token, and the outer filtered catch handles it.
                while (await firstCallTimer.WaitForNextTickAsync(stoppingToken) && !stoppingToken.IsCancellationRequested)
                {
                    await DeleteOldExportsAsync(stoppingToken);
                    _logger.Information("Completed initial export deletion check");
                    break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error occurred during initial export deletion check");
            }

            _logger.Information("Starting export deletion timer");

                    
            // Now start the repeating timer
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(MinutesToCheckForOldExports));

            // A pass that throws is logged inside the loop, so the next tick still runs;
            // cancellation ends the loop through the outer catch.
            while (await timer.WaitForNextTickAsync(stoppingToken) && !stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await DeleteOldExportsAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error occurred during periodic export deletion check");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Graceful cancellation
        }
        catch (ObjectDisposedException)
        {
            // Timer disposed during shutdown - this is expected and safe to ignore
        }
        catch (Exception)
        {
            // Any other fault is rethrown, so the host sees the service fail.
            throw;
        }
        finally
        {
            _logger.Information("Export Delete Service stopped");
        }
    }

    private async Task DeleteOldExportsAsync(CancellationToken stoppingToken)
    {
        // The cutoff is taken from the local clock once per pass, and both the query and the
        // per-crawl check use it.
        var cutoffDate = DateTime.Now.AddDays(-ExportDeletionAgeThresholdDays);
        
        _logger.Information("Checking for exports older than {CutoffDate} with Status = Finished", cutoffDate);

        // Get all WebsiteAuditCrawls with Status = Finished
        // Filter by Finished date if available, otherwise fall back to Created date
        var crawls = FetchFinishedWebsiteAuditCrawls(cutoffDate);

        // A null or empty result ends the pass without a summary log.
        if (crawls is null || !crawls.Any())
        {
            return;
        }

        var processedCount = 0;
        var deletedExportsCount = 0;

        foreach (var crawl in crawls)
        {
            // Check for cancellation periodically
            if (stoppingToken.IsCancellationRequested)
            {
                _logger.Information("Cancellation requested, stopping export deletion process");
                return;
            }

            // Falls back to Created when Finished is null, the same rule the SQL filter uses.
            var finishedDate = crawl.Finished ?? crawl.Created;
            
            // Safety check: ensure crawl is actually older than cutoff date
            if (finishedDate >= cutoffDate)
            {
                continue;
            }

            // Counts crawls whose exports folder held at least one file, even if some of those
            // deletions failed.
            if (DeleteCrawlExports(crawl))
            {
                deletedExportsCount++;
            }
            
            processedCount++;
            
            // With 120 old crawls, the method yields after the 50th and 100th.
            if (processedCount % 50 == 0)
            {
                // Explicitly yield control every 50 crawls to allow other operations
                await Task.Yield();
            }
        }

        // The summary is logged only when at least one crawl had files to delete.
        if (deletedExportsCount > 0)
        {
            _logger.Information("Completed export deletion: processed {ProcessedCount} old finished crawls, deleted exports from {DeletedCount} crawls",
                processedCount, deletedExportsCount);
        }
    }

    private static IList<WebsiteAuditCrawl>? FetchFinishedWebsiteAuditCrawls(DateTime cutoffDate)
    {
        // Each call opens a new session that is disposed when this method returns.
        using var database = MainDatabaseSessionFactory.CreateWriteableSession();
        
        // A non-null Finished decides alone: a crawl finished after the cutoff is excluded even if
        // it was created long before. Created is used only when Finished is NULL. Newest Ids come
        // first.
        var command = new CommandDefinition(
            """
            SELECT * FROM WebsiteAuditCrawl
            WHERE Status = @Status
            AND (Finished < @CutoffDate OR (Finished IS NULL AND Created < @CutoffDate))
            ORDER BY Id DESC
            """,
            new
            {
                Status = WebsiteAuditorStatus.Finished,
                CutoffDate = cutoffDate
            });

        // ToList materialises the rows before the session is disposed at return.
        return database.Query<WebsiteAuditCrawl>(command)?.ToList();
    }

    private bool DeleteCrawlExports(WebsiteAuditCrawl crawl)
    {
        ArgumentNullException.ThrowIfNull(crawl);

        // A crawl with no data directory is skipped and not counted as deleted.
        if (crawl.DataDirectoryPath.IsNullOrEmpty())
        {
            return false;
        }

        var exportsDirectory = Path.Combine(crawl.DataDirectoryPath, "exports");

        if (!Directory.Exists(exportsDirectory))
        {
            return false;
        }

        try
        {
            // Get all files in the exports directory and subdirectories
            var exportFiles = Directory.GetFiles(exportsDirectory, "*.*", SearchOption.AllDirectories);

            // An exports folder that holds only empty subfolders returns here, so those subfolders
            // are not removed.
            if (exportFiles.Length == 0)
            {
                return false;
            }

            _logger.Information("Deleting {FileCount} export files for crawl {WebsiteAuditCrawlId} dated {CrawlDate}",
                exportFiles.Length, crawl.Id, crawl.Finished ?? crawl.Created);

            // Delete all files
            foreach (var file in exportFiles)
            {
                try
                {
                    // A failed file is logged and skipped, and the method still returns true after
                    // the loop.
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Failed to delete export file {FilePath}", file);
                }
            }

            // Try to delete empty directories (including nested subdirectories)
            TryDeleteEmptyDirectories(exportsDirectory);

            return true;
        }
        catch (Exception ex)
        {
            // Reached when listing the files fails; the crawl is then not counted as deleted.
            _logger.Error(ex, "Error deleting exports for crawl {WebsiteAuditCrawlId}: {Directory}",
                crawl.Id, exportsDirectory);
            return false;
        }
    }

    /// <summary>
    /// Sorting by path length puts a child before its parent in the same branch. For example,
    /// exports/a/b is tried before exports/a, so a can become empty in time to be removed. The
    /// exports folder itself is never deleted.
    /// </summary>
    private static void TryDeleteEmptyDirectories(string exportsDirectory)
    {
        // This check sits outside the try, so a null or empty path throws to the caller instead of
        // being ignored.
        ArgumentException.ThrowIfNullOrEmpty(exportsDirectory);

        try
        {
            if (!Directory.Exists(exportsDirectory))
            {
                return;
            }

            // Get all subdirectories recursively and sort by depth (deepest first)
            var subdirectories = Directory.GetDirectories(exportsDirectory, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length) // Deeper paths first
                .ToArray();

            // Delete empty subdirectories
            foreach (var subdir in subdirectories)
            {
                try
                {
                    // A folder that still holds a file, such as one that failed to delete, is left
                    // in place, and so is every parent above it.
                    if (!Directory.EnumerateFileSystemEntries(subdir).Any())
                    {
                        Directory.Delete(subdir);
                    }
                }
                catch
                {
                    // Ignore errors when trying to delete individual directories
                }
            }
        }
        catch
        {
            // Ignore errors when trying to enumerate or delete directories
        }
    }
}
