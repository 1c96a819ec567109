/*
 * Removes a website audit's database records and then its data directory. Delete runs the delete
 * command, removes the historical rows and runs the project tag count sync. The directory on disk
 * is removed only if those steps succeed. Failures in the delete command or the tag sync are
 * logged and rethrown, while failures with historical data or the directory are only logged.
 */
using System;
using System.IO;
using Dalrotix.Common.IO;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Projects.Commands;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

public sealed class AuditResourceDeleter : IAuditResourceDeleter
{
    private readonly ILokiLogger _logger;

    public AuditResourceDeleter(ILokiLogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        _logger = logger;
    }

    public void Delete(IMainDatabaseSession session, WebsiteAudit audit)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(audit);

        try
        {
            _logger.Information(
                "[AuditResourceDeleter.Delete] Deleting website audit {Name} {WebsiteAuditId}",
                audit.Name,
                audit.Id);
            
            // The audit object is still held in memory, so DeleteAuditDirectory can read
            // DataDirectoryPath after the row is gone.
            session.ExecuteCommand(new DeleteWebsiteAuditCommand(audit.Id));
            DeleteHistoricalData(session, audit.Id);

            // Runs after both deletes, so the sync sees the audit's rows already removed.
            session.ExecuteCommand(new SyncProjectTagCountsCommand());
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[AuditResourceDeleter.Delete] Error deleting website audit {WebsiteAuditId}", audit.Id);
            throw;
        }

        // Placed outside the try, so it runs only when the database steps did not throw; a failed
        // delete leaves the files on disk.
        DeleteAuditDirectory(audit);
    }

    /// <summary>
    /// Errors are logged and swallowed, so the tag sync still runs when the historical rows cannot
    /// be removed.
    /// </summary>
    private void DeleteHistoricalData(IMainDatabaseSession session, long websiteAuditId)
    {
        try
        {
            session.Execute(
                "DELETE FROM WebsiteAuditHistoricalData WHERE WebsiteAuditId = @WebsiteAuditId",
                new { WebsiteAuditId = websiteAuditId });
        }
        catch (Exception ex)
        {
            _logger.Error(
                ex,
                "[AuditResourceDeleter.DeleteHistoricalData] Error deleting historical data for website audit {WebsiteAuditId}",
                websiteAuditId);
        }
    }

    private void DeleteAuditDirectory(WebsiteAudit audit)
    {
        // A null or empty path, or a directory that does not exist, logs a warning and returns
        // without error.
        if (string.IsNullOrEmpty(audit.DataDirectoryPath))
        {
            _logger.Warning(
                "[AuditResourceDeleter.DeleteAuditDirectory] Data directory path is null or empty for audit {WebsiteAuditId}",
                audit.Id);
            return;
        }

        if (!Directory.Exists(audit.DataDirectoryPath))
        {
            _logger.Warning(
                "[AuditResourceDeleter.DeleteAuditDirectory] Data directory does not exist for audit {WebsiteAuditId}: {DataDirectory}",
                audit.Id,
                audit.DataDirectoryPath);
            return;
        }

        try
        {
            DirectoryManager.DeleteDirectory(audit.DataDirectoryPath, _logger);
            _logger.Information(
                "[AuditResourceDeleter.DeleteAuditDirectory] Deleted audit data directory {WebsiteAuditId}: {DataDirectory}",
                audit.Id,
                audit.DataDirectoryPath);
        }
        catch (Exception ex)
        {
            // Only a warning, because the audit's database records are already gone when this
            // runs.
            _logger.Warning(
                ex,
                "[AuditResourceDeleter.DeleteAuditDirectory] Failed to delete audit data directory {WebsiteAuditId}: {DataDirectory}; OrphanedAuditDataCleaner will reclaim",
                audit.Id,
                audit.DataDirectoryPath);
        }
    }
}
