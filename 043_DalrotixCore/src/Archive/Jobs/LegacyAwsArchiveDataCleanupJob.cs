using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quartz;
using Serilog;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;

namespace Dalrotix.Core.Archive.Jobs;

/// <summary>
/// Clears local data left over from the legacy cloud archive and records, per crawl, what should
/// happen to it next.
/// </summary>
public sealed class LegacyAwsArchiveDataCleanupJob : AbstractLegacyAwsArchiveJob
{
    public override async Task Execute(IJobExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        Logger.Information("Starting legacy AWS archive data cleanup job");

        await CleanupAsync(context)
            .ConfigureAwait(false);

        Logger.Information("Legacy AWS archive data cleanup job completed");
    }

    /// <summary>
    /// Cleans up legacy cloud archive data to facilitate upgrade, all website audits that require clean up are fetched first, then
    /// their local artifacts are removed. If the crawl has an archive status of PENDING_DELETE, then the crawl state must be set to
    /// <see cref="WebsiteAuditorStatus.DeleteRequested"/>, otherwise they must be marked for backup.
    /// </summary>
    public ValueTask CleanupAsync(IJobExecutionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (!DalrotixConfig.EnableLegacyAwsArchiving)
        {
            Logger.Information("Legacy AWS archiving is disabled, skipping cleanup operation");
            return ValueTask.CompletedTask;
        }

        // An empty result is a normal idle run, not an error.
        var websiteAuditCrawls = LegacyAwsArchiveService.FetchWebsiteAuditCrawlsForLegacyAwsCleanup();
        if (websiteAuditCrawls.Count == 0)
        {
            Logger.Information("No WebsiteAuditCrawls require legacy AWS data cleanup");
            return ValueTask.CompletedTask;
        }

        Logger.Information("Found {Count} WebsiteAuditCrawls requiring legacy AWS data cleanup", websiteAuditCrawls.Count);

        foreach (var crawl in websiteAuditCrawls)
        {
            // Cancellation is checked between crawls only, so a crawl already being processed
            // always finishes.
            if (context.CancellationToken.IsCancellationRequested)
            {
                Logger.Information("Cancellation requested, stopping cleanup");
                break;
            }

            // One crawl's failure is logged and the loop moves on, so a bad directory or database
            // write never stops the rest of the batch.
            try
            {
                ProcessCrawl(crawl);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Error cleaning up WebsiteAuditCrawl {WebsiteAuditCrawlId}", crawl.Id);
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Order matters: local data is removed before the new state is saved, so a crawl marked for
    /// backup or deletion no longer holds stale files. If deletion throws, nothing is saved and the
    /// crawl stays unchecked for the next run.
    /// </summary>
    private void ProcessCrawl(WebsiteAuditCrawl crawl)
    {
        DeleteCrawlDataIfNotEmpty(crawl, Logger);
        DetermineCleanupOutcome(crawl, out var newArchiveState, out var newStatus);

        if (newArchiveState is not null)
        {
            crawl.ArchiveState = newArchiveState.Value;
        }

        if (newStatus is not null)
        {
            crawl.Status = newStatus.Value;
        }

        // Set even when no state changes, so an archived crawl is not fetched again.
        crawl.LegacyAwsArchiveDataChecked = true;
        LegacyAwsArchiveService.MarkLegacyAwsArchiveCleanupOutcome(crawl);
    }

    /// <summary>
    /// Pure decision with no side effects. A null out value means "leave that field as it is".
    /// </summary>
    internal static void DetermineCleanupOutcome(
        WebsiteAuditCrawl crawl,
        out AwsArchiveState? newArchiveState,
        out WebsiteAuditorStatus? newStatus)
    {
        // An already-cloud-archived crawl (path contains "archive") requires no further legacy AWS cleanup.
        var dataDirectoryPath = crawl.DataDirectoryPath;
        // The match is case-insensitive and anywhere in the path, so "D:\Archive\1\2" and
        // "/data/my-archives/x" both count as archived.
        if (!string.IsNullOrWhiteSpace(dataDirectoryPath)
            && dataDirectoryPath.IndexOf("archive", StringComparison.OrdinalIgnoreCase) > -1)
        {
            newArchiveState = null;
            newStatus = null;
            return;
        }

        if (crawl.ArchiveState == AwsArchiveState.Delete)
        {
            // The audit was queued for deletion, so the cleanup is followed by deleting the audit.
            newArchiveState = null;
            newStatus = WebsiteAuditorStatus.DeleteRequested;
        }
        else
        {
            // Everything else is marked for backup.
            newArchiveState = AwsArchiveState.Backup;
            newStatus = null;
        }
    }

    /// <summary>
    /// Returns true only when a non-empty local directory was actually deleted. A missing, empty or
    /// archive path returns false and touches nothing.
    /// </summary>
    internal static bool DeleteCrawlDataIfNotEmpty(WebsiteAuditCrawl crawl, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(crawl);
        ArgumentNullException.ThrowIfNull(logger);

        var dataDirectoryPath = crawl.DataDirectoryPath;
        if (string.IsNullOrWhiteSpace(dataDirectoryPath)
            // A cloud archived crawl (path contains "archive") has no local data to eliminate.
            || !Directory.Exists(dataDirectoryPath)
            || dataDirectoryPath.IndexOf("archive", StringComparison.OrdinalIgnoreCase) > -1)
        {
            return false;
        }

        // Only eliminate the data directory if it actually houses data, as it may already have been eliminated
        // (or may be empty), in which case there is nothing to do.
        if (!Directory.EnumerateFileSystemEntries(dataDirectoryPath).Any())
        {
            return false;
        }

        // Recursive delete removes every nested file and folder. It throws if a file is locked,
        // and the caller's catch handles that.
        Directory.Delete(dataDirectoryPath, recursive: true);
        logger.Information("Deleted local data for WebsiteAuditCrawl {WebsiteAuditCrawlId} {Url} at {Path}", crawl.Id,
            crawl.Url, dataDirectoryPath);
        return true;
    }
}
