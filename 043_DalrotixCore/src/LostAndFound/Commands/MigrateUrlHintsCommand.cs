/*
 * Builds the UrlHints table in one crawl database by running UrlHintsService.SetUrlHints over each
 * UrlResource row and bulk-inserting the results. Execute skips the work when UrlHints already
 * holds rows. Otherwise it drops and recreates the table, then walks Id windows of 1000, streaming
 * each window through ProcessUrlsInChunks, which saves hints 100 at a time. A cancellation or
 * other failure is logged and the partly filled table is dropped instead of rethrowing, so a later
 * run starts from scratch.
 */
namespace Dalrotix.Core.LostAndFound.Commands;

using System.Collections.Generic;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Hints.Urls;
using Dalrotix.Core.Hints.Urls.Commands;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using static Dalrotix.Core.WebsiteAuditor.Processes.ProcessDatabaseCommand;

public class MigrateUrlHintsCommand : ProcessDatabaseCommand
{
    private readonly WebsiteAuditCrawl _websiteAuditCrawl;

    public MigrateUrlHintsCommand(
        WebsiteAuditCrawl websiteAuditCrawl,
        Action<string, int, int, int> message,
        CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        var stopwatch = ValueStopwatch.StartNew();
        // Handed to the hints service and flushed in finally, so suppressed event counts are
        // logged on every exit path.
        var repeatedEventLog = new RepeatedEventLog();

        try
        {
            Logger.Information("Starting UrlHints migration for audit {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);

            // Only a table with rows counts as migrated; an empty leftover table is rebuilt.
            if (DoesUrlHintsTableExist(databaseSession))
            {
                Logger.Information("UrlHints table already exists for audit {WebsiteAuditCrawlId}, skipping migration", _websiteAuditCrawl.Id);
                return;
            }

            // The Id bounds drive the window loop; the row count is used only for progress
            // messages.
            var highestId = databaseSession.ExecuteScalar<int>("SELECT MAX(Id) FROM UrlResource");
            var lowestId = databaseSession.ExecuteScalar<int>("SELECT MIN(Id) FROM UrlResource");
            var totalUrlsCount = databaseSession.ExecuteScalar<int>("SELECT COUNT(*) FROM UrlResource");
            SendMessage("Migrating Previous Audit URLs for Lost and Found", 1, totalUrlsCount);
            Logger.Information("Found {TotalUrls} URLs to process for audit {WebsiteAuditCrawlId}", totalUrlsCount, _websiteAuditCrawl.Id);

            DropAndCreateUrlHintsTable(databaseSession);

            var urlHintsService = new UrlHintsService(_websiteAuditCrawl, databaseSession as IProcessDatabaseSession, Logger, repeatedEventLog);
            var totalProcessed = 0;
            var batchSize = 1000;
            var maxId = 0;

            // Windows are half-open: with lowestId 1 and highestId 2500 they are [1,1001),
            // [1001,2001) and [2001,3001).
            while (lowestId <= highestId)
            {
                maxId = lowestId + batchSize;
                var urlsQuery = StreamUrlResources(databaseSession, startId: lowestId, endId: maxId);

                // totalProcessed is passed by ref so the running count carries across windows.
                ProcessUrlsInChunks(urlsQuery, urlHintsService, databaseSession, chunkSize: 100, ref totalProcessed);
                SendMessage($"Migrating Previous Audit URLs for Lost and Found: {totalProcessed}/{totalUrlsCount} URLs", totalProcessed, totalUrlsCount);
                lowestId = maxId;

                ThrowIfCancellationRequested();
            }

            SendMessage("Migrated Previous Audit URLs for Lost and Found", totalUrlsCount, totalUrlsCount);
            Logger.Information("Successfully migrated UrlHints for {TotalProcessed} URLs in audit {WebsiteAuditCrawlId}", totalProcessed, _websiteAuditCrawl.Id);
        }
        catch (OperationCanceledException ex)
        {
            Logger.Warning(ex, "UrlHints migration cancelled for audit {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
            // Cancellation is not rethrown; the table is dropped so the non-empty check cannot
            // mistake partial data for a finished migration.
            DropIncompleteUrlHintsTable(databaseSession);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred whilst migrating UrlHints for audit {WebsiteAuditCrawlId}. Lost and Found will use limited hint data.", _websiteAuditCrawl.Id);
            DropIncompleteUrlHintsTable(databaseSession);
        }
        finally
        {
            repeatedEventLog.LogSuppressedCounts();
            var elapsedTime = stopwatch.GetElapsedTime();
            Logger.Information(
                "UrlHints migration took {ElapsedMs}ms for audit {WebsiteAuditCrawlId}",
                elapsedTime.TotalMilliseconds,
                _websiteAuditCrawl.Id);
        }
    }

    private bool DoesUrlHintsTableExist(IDatabaseSession databaseSession)
    {
        try
        {
            // Check if the table exists
            var tableExists = databaseSession.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='UrlHints'") > 0;

            if (!tableExists)
            {
                return false;
            }

            // Check if there are any rows in the table
            var rowCount = databaseSession.ExecuteScalar<int>("SELECT COUNT(*) FROM UrlHints");
            return rowCount > 0;
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Error checking for UrlHints table existence for {WebsiteAuditCrawlId}. Assuming table does not exist.", _websiteAuditCrawl.Id);
            return false;
        }
    }

    /// <summary>
    /// Failures while dropping are only logged, so cleanup never replaces the original error with a
    /// second exception.
    /// </summary>
    private void DropIncompleteUrlHintsTable(IDatabaseSession databaseSession)
    {
        try
        {
            databaseSession.ExecuteCommand(new DropUrlHintsTableCommand());
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Error dropping incomplete UrlHints table for {WebsiteAuditCrawlId}", _websiteAuditCrawl.Id);
        }
    }

    /// <summary>
    /// Dropping first replaces any empty table left by an earlier run before the new one is
    /// created.
    /// </summary>
    private static void DropAndCreateUrlHintsTable(IDatabaseSession databaseSession)
    {
        databaseSession.ExecuteCommand(new DropUrlHintsTableCommand());
        databaseSession.ExecuteCommand(new CreateUrlHintsTableCommand());
    }

    /// <summary>
    /// Returns the rows with Id in [startId, endId), ordered by Id.
    /// </summary>
    private static IEnumerable<UrlResource> StreamUrlResources(
        IDatabaseSession databaseSession,
        int startId,
        int endId)
    {
        return Query<UrlResource>(
            databaseSession,
            @"SELECT *
FROM UrlResource
WHERE Id >= @startId AND Id < @endId
ORDER BY Id",
            new { startId, endId });
    }

    /// <summary>
    /// Each URL's hints are computed and buffered, and a chunk is written whenever the buffer
    /// reaches chunkSize. A URL whose processing throws is logged and skipped, and totalProcessed
    /// only grows after SetUrlHints succeeds.
    /// </summary>
    private void ProcessUrlsInChunks(
        IEnumerable<UrlResource> urlsQuery,
        UrlHintsService urlHintsService,
        IDatabaseSession databaseSession,
        int chunkSize,
        ref int totalProcessed)
    {
        var urlsToSave = new List<UrlHints>(chunkSize);

        foreach (var urlResource in urlsQuery)
        {
            ThrowIfCancellationRequested();

            try
            {
                var hintsWritten = urlHintsService.SetUrlHints(urlResource);
                // Pairs the URL hash with the hints SetUrlHints wrote for it.
                urlsToSave.Add(new UrlHints(urlResource.UrlHash, hintsWritten.ToArray()));
                totalProcessed++;

                if (urlsToSave.Count >= chunkSize)
                {
                    SaveTriggeredHints(databaseSession, urlsToSave);
                    urlsToSave.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Error processing URL hints for {Url}", urlResource.Url);
            }
        }

        // Save any remaining URLs in the final chunk
        if (urlsToSave.Count > 0)
        {
            // Writes the final partial chunk; 250 URLs with chunkSize 100 save at 100 and 200,
            // then the last 50 here.
            SaveTriggeredHints(databaseSession, urlsToSave);
        }
    }

    /// <summary>
    /// An empty list yields null SQL, and IsNullOrEmpty also covers an empty string from the
    /// builder, so no statement is run in either case.
    /// </summary>
    private static void SaveTriggeredHints(IDatabaseSession databaseSession, List<UrlHints> urlsToSave)
    {
        var sql = urlsToSave.Count > 0
            ? UrlHintsSqlBuilder.BulkInsert(urlsToSave)
            : null;

        if (string.IsNullOrEmpty(sql))
        {
            return;
        }

        Execute(databaseSession, sql);
    }
}
