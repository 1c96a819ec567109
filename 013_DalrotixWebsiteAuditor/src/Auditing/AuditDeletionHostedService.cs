/*
 * Runs as a hosted background service that removes website audits and their crawls from the main
 * database and from disk. At startup it deletes numeric-named project and crawl folders under the
 * application data directory that no database row points to, then runs one SavedAt update. After
 * that, each timer tick first marks crawls for deletion and then drains the deletion queue one
 * audit and one crawl at a time. Deleting an audit removes its crawls in batches before the audit
 * itself. Every crawl removal deletes its Lost and Found database, then its row, then its data
 * directory.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Core.Data;
using Dalrotix.Core.LostAndFound;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Projects.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawls;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing.Commands;
using Dalrotix.WebsiteAuditor.Auditing.Queries;
using GetWebsiteAuditToDeleteQuery = Dalrotix.WebsiteAuditor.Auditing.Queries.GetWebsiteAuditToDeleteQuery;

namespace Dalrotix.WebsiteAuditor.Auditing;

public sealed class AuditDeletionHostedService : BackgroundService
{
    /// <summary>
    /// Kept from construction; the constructor uses it once to resolve the logger and
    /// configuration.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly bool _isStarting;

    /// <summary>
    /// Period of the PeriodicTimer in ExecuteAsync. The timer's first tick comes one full period
    /// after startup, so the first marking and deletion pass runs about 15 minutes in.
    /// </summary>
    private const int NumberOfMinutesToCheckForDeletedAudits = 15;
    /// <summary>
    /// Page size passed to FetchAllWebsiteAuditCrawlsQuery when an audit is deleted.
    /// </summary>
    private const int CrawlBatchSize = 20; // Process crawls in smaller chunks to avoid long database locks

    /// <summary>
    /// Both properties are filled by the constructor. They are public and settable, so anything
    /// that replaces them must do so before ExecuteAsync starts.
    /// </summary>
    public ILokiLogger Logger { get; set; } = null!;
    public DalrotixConfig DalrotixConfig { get; set; } = null!;

    public AuditDeletionHostedService(IServiceScopeFactory serviceScopeFactory)
    {
        ArgumentNullException.ThrowIfNull(serviceScopeFactory);

        _serviceScopeFactory = serviceScopeFactory;
        _isStarting = true;

        // Resolve dependencies with proper error handling
        try
        {
            // The scope lives only for the duration of this try block. The resolved logger and
            // configuration stay referenced after it is disposed and are used for the service's
            // whole lifetime.
            using var writeScope = _serviceScopeFactory.CreateScope();
            Logger = writeScope.ServiceProvider.GetRequiredService<ILokiLogger>();
            DalrotixConfig = writeScope.ServiceProvider.GetRequiredService<DalrotixConfig>();
        }
        catch (Exception ex)
        {
            // A missing registration surfaces as an InvalidOperationException while the service is
            // being constructed, so the service never starts without its logger and configuration.
            throw new InvalidOperationException("Failed to resolve required dependencies for AuditDeletionHostedService", ex);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Immediately return control to allow host startup to complete
            await Task.Yield();

            // The one-time startup steps run after the yield, so they do not block host startup.
            // They finish before the first timer wait begins. Both steps log their own errors and
            // return, so a failure in either still lets the periodic loop start.
            CleanUpPreviousDeletedAudits(DalrotixConfig);

            UpdateWebsiteAuditCrawlSavedStatusAt();

            // Continue with the main loop
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(NumberOfMinutesToCheckForDeletedAudits));
            // Cancellation while waiting makes WaitForNextTickAsync throw
            // OperationCanceledException. The filtered catch below handles that exception and
            // returns quietly.
            while (await timer.WaitForNextTickAsync(stoppingToken) && !stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Marking runs before the deletion pass in the same tick.
                    // MarkAuditsForDeletion swallows its own errors, so the deletion pass runs
                    // even when marking fails.
                    MarkAuditsForDeletion(stoppingToken);
                    // DeleteProjectsAndAuditsAsync rethrows its errors. The catch below logs them
                    // and keeps the loop alive, so the next tick starts a fresh attempt.
                    await DeleteProjectsAndAuditsAsync(DalrotixConfig, stoppingToken);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "[AuditDeletionHostedService.ExecuteAsync] Error occurred during periodic audit deletion check");
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // Service disposed, exit gracefully
            return;
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Expected cancellation during shutdown
            return;
        }
        catch (Exception ex)
        {
            // Reached only for failures outside the per-tick try, such as the startup steps
            // throwing unexpectedly or the timer failing. The exception is rethrown to the hosting
            // layer after it is logged.
            Logger.Fatal(ex, "[AuditDeletionHostedService.ExecuteAsync] Critical error in Audit Delete Service execution");
            throw;
        }
    }

    /// <summary>
    /// Updates the website audit crawl saved status at in database.
    /// </summary>
    private void UpdateWebsiteAuditCrawlSavedStatusAt()
    {
        try
        {
            // Errors are logged and swallowed. A failed update only affects this startup run and
            // does not stop the service.
            var mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
            mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlSavedStatusAtCommand());
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.UpdateWebsiteAuditCrawlSavedStatusAt] Error occurred updated audits SavedAt");
        }
    }

    private void MarkAuditsForDeletion(CancellationToken stoppingToken)
    {
        try
        {
            var mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
            // The IsCloud flag from configuration is passed into the selection query. Which crawls
            // qualify therefore depends on whether the deployment is cloud or not.
            var websiteAuditCrawlToMarkForDeletion = mainDatabaseSession.Query(new FetchWebsiteAuditCrawlsForDeletionQuery(DalrotixConfig.IsCloud));

            if (websiteAuditCrawlToMarkForDeletion == null || websiteAuditCrawlToMarkForDeletion.Count == 0)
            {
                return;
            }

            foreach (var websiteAuditCrawl in websiteAuditCrawlToMarkForDeletion)
            {
                // Cancellation is checked between updates. A stop request can leave only some of
                // the fetched crawls marked.
                if (stoppingToken.IsCancellationRequested)
                {
                    return;
                }

                // Each crawl is marked with its own command. If one update throws, the rest of the
                // list is skipped and the error is logged by the catch below.
                mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCrawlsDeleteStatusCommand(websiteAuditCrawl.Id));
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.MarkAuditsForDeletion] Error occurred during marking audits deletion process");
        }
    }

    /// <summary>Deletes all website audits and audit crawls that are queued for deletion, until none remain or cancellation is requested.</summary>
    private async Task DeleteProjectsAndAuditsAsync(DalrotixConfig dalrotixConfig, CancellationToken stoppingToken)
    {
        ArgumentNullException.ThrowIfNull(dalrotixConfig);

        try
        {
            // One session is shared by all queries and deletions of this pass and handed down to
            // the Process methods.
            var mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
            var processedCount = 0;

            // Each iteration fetches at most one audit and one crawl. For example, when both
            // queries return an item every time, processedCount goes 2, 4, 6, 8, 10, so the yield
            // happens on the fifth iteration. With one item per iteration it happens on the tenth.
            while (!stoppingToken.IsCancellationRequested)
            {
                bool hasWork = false;

                // Check for website audits to delete first
                var auditToDelete = mainDatabaseSession.Query(new GetWebsiteAuditToDeleteQuery());
                if (auditToDelete != null)
                {
                    hasWork = true;
                    await ProcessWebsiteAuditDeletion(mainDatabaseSession, auditToDelete);
                    processedCount++;
                }

                // Then check for crawls to delete
                var crawlToDelete = mainDatabaseSession.Query(new GetWebsiteAuditCrawlToDeleteQuery());
                if (crawlToDelete != null)
                {
                    hasWork = true;
                    await ProcessAuditCrawlDeletion(mainDatabaseSession, crawlToDelete);
                    processedCount++;
                }

                // An iteration that found neither kind of item ends the pass. processedCount is
                // only checked after a successful iteration, so the yield test never runs when
                // nothing was processed.
                if (!hasWork)
                {
                    break; // No more items to process
                }

                // Yield control periodically to allow other requests to be processed
                if (processedCount % 10 == 0)
                {
                    await Task.Yield();
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.DeleteProjectsAndAudits] Error occurred during project and audit deletion process");
            // Any failure stops the whole pass, including items not yet reached. The items still
            // waiting are left for a later tick.
            throw;
        }
    }

    private async Task ProcessWebsiteAuditDeletion(IMainDatabaseSession mainDatabaseSession, WebsiteAudit websiteAudit)
    {
        ArgumentNullException.ThrowIfNull(mainDatabaseSession);
        ArgumentNullException.ThrowIfNull(websiteAudit);

        try
        {
            var totalCrawlsDeleted = 0;
            var index = 0;

            // Process crawls in batches to prevent memory exhaustion and reduce lock duration
            while (true)
            {
                // The offset is always 0, and index is never used as the page position. Using
                // index * CrawlBatchSize here would skip rows, because the crawls of the earlier
                // pages have already been deleted.
                var batch = mainDatabaseSession
                    .Query(new FetchAllWebsiteAuditCrawlsQuery(websiteAudit.Id, CrawlBatchSize, 0))
                    .DeserializeBasicUIData();

                if (!batch.HasItems())
                {
                    break;
                }

                // If DeleteWebsiteAuditCrawl throws, the exception leaves this method before
                // DeleteWebsiteAudit runs. The audit row is therefore kept while any of its crawls
                // remain.
                foreach (var crawl in batch)
                {
                    DeleteWebsiteAuditCrawl(mainDatabaseSession, crawl);
                    totalCrawlsDeleted++;
                }

                // index counts batches, not rows. The first page is always fetched, because the
                // crawls of the previous batch have already been removed.
                index++;

                // Yield control after each batch to allow other requests to be processed
                if (index % 5 == 0)
                {
                    // With a batch size of 20, a yield happens after every 100 crawls, at batches
                    // 5, 10, 15 and so on.
                    await Task.Yield();
                }
            }

            // Runs only after a fetch returns no crawls, so the audit row is deleted last.
            DeleteWebsiteAudit(mainDatabaseSession, websiteAudit);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.ProcessWebsiteAuditDeletion] Error processing website audit {WebsiteAuditId} for deletion", websiteAudit.Id);
            throw;
        }
    }

    private async Task ProcessAuditCrawlDeletion(IMainDatabaseSession mainDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl)
    {
        ArgumentNullException.ThrowIfNull(mainDatabaseSession);
        ArgumentNullException.ThrowIfNull(websiteAuditCrawl);

        try
        {
            // The crawl is removed first so that the size measured below no longer includes the
            // crawl's data directory.
            DeleteWebsiteAuditCrawl(mainDatabaseSession, websiteAuditCrawl);

            // Update parent audit data size
            var websiteAudit = mainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAuditCrawl.WebsiteAuditId));
            if (websiteAudit != null)
            {
                // The full data is deserialized before Serialize and the update. Only DataSize
                // changes, but the whole audit object is written back by
                // UpdateWebsiteAuditCommand.
                websiteAudit.DeserializeAll();
                // The size is recalculated from what remains on disk, not by subtracting the
                // crawl's size.
                websiteAudit.DataSize = ProjectArchive.DirectorySize(websiteAudit.DataDirectoryPath);
                websiteAudit.Serialize();
                mainDatabaseSession.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));
            }
            else
            {
                // A missing parent is only logged. The crawl has already been deleted at this
                // point, so the method still completes normally.
                Logger.Warning("[AuditDeletionHostedService.ProcessAuditCrawlDeletion] Parent website audit {WebsiteAuditId} not found for crawl {CrawlId}",
        websiteAuditCrawl.WebsiteAuditId, websiteAuditCrawl.Id);
            }

            // Yield control to allow other requests to be processed
            await Task.Yield();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.ProcessAuditCrawlDeletion] Error processing audit crawl {CrawlId} for deletion", websiteAuditCrawl.Id);
            throw;
        }
    }

    private void DeleteWebsiteAuditCrawl(IMainDatabaseSession mainDatabaseSession, WebsiteAuditCrawl websiteAuditCrawl)
    {
        ArgumentNullException.ThrowIfNull(mainDatabaseSession);
        ArgumentNullException.ThrowIfNull(websiteAuditCrawl);

        try
        {
            // The Lost and Found database is removed while the crawl's data directory still
            // exists, because the manager is built from that directory path.
            DeleteLostAndFoundDatabase(websiteAuditCrawl);

            // Only this command can make the method throw for data reasons.
            // DeleteLostAndFoundDatabase and DeleteCrawlDirectories log their own failures and
            // return. A crawl whose files could not be removed still loses its row, and its
            // leftover folder is then a candidate for the startup orphan cleanup.
            mainDatabaseSession.ExecuteCommand(new DeleteWebsiteAuditCrawlCommand(websiteAuditCrawl.Id));

            DeleteCrawlDirectories(websiteAuditCrawl);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.DeleteWebsiteAuditCrawl] Error deleting website audit crawl {CrawlId}", websiteAuditCrawl.Id);
            throw;
        }
    }

    private void DeleteLostAndFoundDatabase(WebsiteAuditCrawl websiteAuditCrawl)
    {
        ArgumentNullException.ThrowIfNull(websiteAuditCrawl);

        try
        {
            // A crawl with no data directory has no Lost and Found database to look up, so the
            // method returns without creating a manager.
            if (string.IsNullOrEmpty(websiteAuditCrawl.DataDirectoryPath))
            {
                return;
            }

            var lostAndFoundManager = new LostAndFoundDatabaseManager(websiteAuditCrawl.DataDirectoryPath, Logger);

            if (!lostAndFoundManager.DatabaseExists(websiteAuditCrawl.Id))
            {
                return;
            }

            // DeleteDatabase reports failure through its return value, which is logged as a
            // warning. Exceptions are logged as errors. Neither stops the crawl deletion.
            if (!lostAndFoundManager.DeleteDatabase(websiteAuditCrawl.Id))
            {
                Logger.Warning("[AuditDeletionHostedService.DeleteLostAndFoundDatabase] Failed to delete Lost and Found database for crawl {CrawlId}", websiteAuditCrawl.Id);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.DeleteLostAndFoundDatabase] Error deleting Lost and Found database for crawl {CrawlId}", websiteAuditCrawl.Id);
        }
    }

    private void DeleteCrawlDirectories(WebsiteAuditCrawl websiteAuditCrawl)
    {
        ArgumentNullException.ThrowIfNull(websiteAuditCrawl);

        // A missing path or a missing folder is skipped silently. This differs from
        // DeleteAuditDirectories, which logs a warning in both cases.
        if (websiteAuditCrawl.DataDirectoryPath.IsNotNullOrEmpty() && Directory.Exists(websiteAuditCrawl.DataDirectoryPath))
        {
            try
            {
                DirectoryManager.DeleteDirectory(websiteAuditCrawl.DataDirectoryPath, Logger);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[AuditDeletionHostedService.DeleteCrawlDirectories] Error deleting data directory for crawl {CrawlId}: {DataDirectory}",
                    websiteAuditCrawl.Id, websiteAuditCrawl.DataDirectoryPath);
            }
        }
    }

    private void DeleteWebsiteAudit(IMainDatabaseSession mainDatabaseSession, WebsiteAudit websiteAudit)
    {
        ArgumentNullException.ThrowIfNull(mainDatabaseSession);
        ArgumentNullException.ThrowIfNull(websiteAudit);

        try
        {
            // The audit row is deleted before its historical data and files. Only this command and
            // the tag sync can abort the method, because the other steps log and swallow their
            // errors.
            mainDatabaseSession.ExecuteCommand(new DeleteWebsiteAuditCommand(websiteAudit.Id));
            // Runs in a separate writeable session created inside
            // DeleteWebsiteAuditHistoricalData, not in the session passed to this method.
            DeleteWebsiteAuditHistoricalData(websiteAudit.Id);

            DeleteAuditDirectories(websiteAudit);

            // Runs after every audit deletion, once the audit row is gone.
            mainDatabaseSession.ExecuteCommand(new SyncProjectTagCountsCommand());
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.DeleteWebsiteAudit] Error deleting website audit {WebsiteAuditId}", websiteAudit.Id);
            throw;
        }
    }

    private void DeleteAuditDirectories(WebsiteAudit websiteAudit)
    {
        ArgumentNullException.ThrowIfNull(websiteAudit);

        if (string.IsNullOrEmpty(websiteAudit.DataDirectoryPath))
        {
            Logger.Warning("[AuditDeletionHostedService.DeleteAuditDirectories] Data directory path is null or empty for audit {WebsiteAuditId}",
                websiteAudit.Id);
            return;
        }

        if (!Directory.Exists(websiteAudit.DataDirectoryPath))
        {
            Logger.Warning("[AuditDeletionHostedService.DeleteAuditDirectories] Data directory does not exist for audit {WebsiteAuditId}: {DataDirectory}",
                websiteAudit.Id, websiteAudit.DataDirectoryPath);
            return;
        }

        try
        {
            DirectoryManager.DeleteDirectory(websiteAudit.DataDirectoryPath, Logger);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.DeleteAuditDirectories] Error deleting data directory for audit {WebsiteAuditId}: {DataDirectory}",
                websiteAudit.Id, websiteAudit.DataDirectoryPath);
        }
    }

    public void DeleteWebsiteAuditHistoricalData(long websiteAuditId)
    {
        // An id of 0 or less throws ArgumentOutOfRangeException. The check sits outside the try,
        // so that exception reaches the caller instead of being logged.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(websiteAuditId);

        try
        {
            var mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
            const string commandText = """
                                   DELETE FROM WebsiteAuditHistoricalData
                                   WHERE WebsiteAuditId = @WebsiteAuditId;
                                   """;
            // The id is passed as a parameter, not concatenated into the SQL text.
            mainDatabaseSession.Execute(commandText, new { WebsiteAuditId = websiteAuditId });
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.DeleteWebsiteAuditHistoricalData] Error deleting historical data for website audit {WebsiteAuditId}", websiteAuditId);
        }
    }

    private void CleanUpPreviousDeletedAudits(DalrotixConfig dalrotixConfig)
    {
        ArgumentNullException.ThrowIfNull(dalrotixConfig);

        // A missing application data directory is logged as fatal, but the method returns instead
        // of throwing, so the service keeps running.
        if (!Directory.Exists(dalrotixConfig.ApplicationDataDirectory))
        {
            Logger.Fatal("[AuditDeletionHostedService.CleanUpPreviousDeletedAudits] Application data directory does not exist: {DataDirectory}",
                dalrotixConfig.ApplicationDataDirectory);
            return;
        }

        try
        {
            var mainDatabaseSession = MainDatabaseSessionFactory.CreateWriteableSession();
            var directory = new DirectoryInfo(dalrotixConfig.ApplicationDataDirectory);
            // Only the direct children are listed. Crawl folders one level deeper are handled per
            // project by CleanUpOrphanedCrawlDirectories.
            var rootDirectories = directory.GetDirectories();

            if (rootDirectories.Length == 0)
            {
                Logger.Warning("[AuditDeletionHostedService.CleanUpPreviousDeletedAudits] No root directories found in application data directory");
                return;
            }

            var auditCleanedUpCount = 0;
            var auditCrawlCleanedUpCount = 0;

            foreach (var rootDirectory in rootDirectories)
            {
                // Only all-digit folder names count as projects. Any other folder in the data
                // directory is left untouched.
                if (!IsProjectDirectory(rootDirectory))
                {
                    continue;
                }

                // The match uses the folder's full path, not its numeric name. A project folder is
                // kept only when an audit row records exactly that path.
                var doesProjectExist = mainDatabaseSession.Query(new DoesWebsiteAuditExistByPathQuery(rootDirectory.FullName));
                if (!doesProjectExist)
                {
                    // An orphaned project folder is removed as a whole, crawl folders included, so
                    // the per-crawl check below is skipped for it.
                    if (TryDeleteDirectory(rootDirectory.FullName, "orphaned website audit"))
                    {
                        auditCleanedUpCount++;
                        Logger.Warning("[AuditDeletionHostedService.CleanUpPreviousDeletedAudits] Cleaned up orphaned audit directory {DirectoryPath}",
                            rootDirectory.FullName);
                    }
                    else
                    {
                        Logger.Error("[AuditDeletionHostedService.CleanUpPreviousDeletedAudits] Failed to delete orphaned website audit directory {DirectoryPath}",
                            rootDirectory.FullName);
                    }
                    continue;
                }

                // Reached only for projects that still exist in the database. Only their numeric
                // child folders are compared against crawl rows.
                var cleanedCrawlsForProject = CleanUpOrphanedCrawlDirectories(mainDatabaseSession, rootDirectory);
                auditCrawlCleanedUpCount += cleanedCrawlsForProject;
                if (cleanedCrawlsForProject > 0)
                {
                    Logger.Warning("[AuditDeletionHostedService.CleanUpPreviousDeletedAudits] Cleaned {CleanedCrawlsForProject} orphaned crawl directories for project {DirectoryFullName}",
                        cleanedCrawlsForProject, rootDirectory.FullName);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.CleanUpPreviousDeletedAudits] Error during cleanup of previous deleted audits");
        }
    }

    private int CleanUpOrphanedCrawlDirectories(IMainDatabaseSession mainDatabaseSession, DirectoryInfo projectDirectory)
    {
        var cleanedUpCrawlCount = 0;
        try
        {
            // These guards sit inside the try, so a null argument is logged and the method returns
            // 0 instead of throwing.
            ArgumentNullException.ThrowIfNull(mainDatabaseSession);
            ArgumentNullException.ThrowIfNull(projectDirectory);

            foreach (var projectChildDirectory in projectDirectory.GetDirectories())
            {
                // Non-numeric child folders of a project are never deleted here.
                if (!IsNumericDirectory(projectChildDirectory.Name))
                {
                    continue;
                }

                // As with projects, a crawl folder is kept only when a crawl row records its exact
                // full path.
                var doesCrawlExist = mainDatabaseSession
                    .Query(new DoesWebsiteAuditCrawlExistByPathQuery(projectChildDirectory.FullName));

                if (!doesCrawlExist)
                {
                    if (TryDeleteDirectory(projectChildDirectory.FullName, "orphaned audit crawl"))
                    {
                        cleanedUpCrawlCount++;
                        Logger.Warning("[AuditDeletionHostedService.CleanUpOrphanedCrawlDirectories] Deleted orphaned crawl directory: {DirectoryPath}",
                            projectChildDirectory.FullName);
                    }
                    else
                    {
                        Logger.Error("[AuditDeletionHostedService.CleanUpOrphanedCrawlDirectories] Failed to delete orphaned crawl directory: {DirectoryPath}",
                            projectChildDirectory.FullName);
                    }
                }
            }
            if (cleanedUpCrawlCount > 0)
            {
                Logger.Warning("[AuditDeletionHostedService.CleanUpOrphanedCrawlDirectories] Completed audit directory cleanup for project {DirectoryPath}. Directories deleted: {DeletedCount}", projectDirectory.FullName, cleanedUpCrawlCount);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[AuditDeletionHostedService.CleanUpOrphanedCrawlDirectories] Error occurring cleaning up audit directories for project directory: {DirectoryPath}", projectDirectory);
        }
        // After an exception partway through the loop, the count of folders already deleted is
        // still returned. For example, 3 deletions followed by a failure on the fourth folder
        // returns 3.
        return cleanedUpCrawlCount;
    }

    private bool TryDeleteDirectory(string directoryPath, string description)
    {
        ArgumentException.ThrowIfNullOrEmpty(directoryPath);
        ArgumentException.ThrowIfNullOrEmpty(description);

        try
        {
            // A successful call counts as a deletion. The specific catches below decide whether a
            // failure counts as success or not.
            DirectoryManager.DeleteDirectory(directoryPath, Logger);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Access and I/O failures return false without logging here. The callers log an error
            // naming the directory.
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            // Directory doesn't exist, consider it successfully "deleted"
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (Exception ex)
        {
            // Only unexpected exception types are logged here, as a warning with the description
            // passed in by the caller.
            Logger.Warning(ex, "[AuditDeletionHostedService.TryDeleteDirectory] Unexpected error deleting {Description} at {DirectoryPath}", description, directoryPath);
            return false;
        }
    }

    private static bool IsProjectDirectory(DirectoryInfo rootDirectory)
    {
        ArgumentNullException.ThrowIfNull(rootDirectory);
        // Project folders are recognised by name alone. Whether the folder really belongs to an
        // audit is decided afterwards by the database lookup.
        return IsNumericDirectory(rootDirectory.Name);
    }

    private static bool IsNumericDirectory(string directoryName)
    {
        // An empty name throws here. Names returned by GetDirectories are never empty, so only a
        // direct caller with bad input reaches this check.
        ArgumentException.ThrowIfNullOrEmpty(directoryName);
        // Every character must be an ASCII digit, so a name like "1a2" does not count as numeric.
        return directoryName.All(char.IsAsciiDigit);
    }
}
