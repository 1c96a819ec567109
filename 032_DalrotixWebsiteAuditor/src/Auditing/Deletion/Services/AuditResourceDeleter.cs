/*
 * Deletes a website audit's database footprint through the caller's session, then removes its data
 * directory on disk. The database steps run in a fixed order: the audit delete command, a raw
 * delete of historical data rows, then a project tag count resync. Any failure there tags the
 * exception with the audit id, marks it as logged and rethrows, so the directory is left alone.
 * Directory removal evicts cached database sessions for the path before deleting it. A missing
 * path or a failed delete only produces a warning. Eviction and deletion are delegates, so the
 * internal constructors can swap them.
 */
using Serilog;
using Dalrotix.Common.IO;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Projects.Commands;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Infrastructure;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

/// <summary>
/// Removes a website audit's rows and data directory from durable storage.
/// </summary>
public sealed class AuditResourceDeleter : IAuditResourceDeleter
{
    private readonly ILogger _logger;
    private readonly Action<string> _evictSessions;
    private readonly Action<string, ILogger> _deleteDirectory;

    /// <summary>
    /// The public constructor binds the process-wide session cache eviction and the shared
    /// directory deletion.
    /// </summary>
    public AuditResourceDeleter(ILokiLogger logger)
        : this(logger, ProcessDatabaseSessionCache.EvictDirectory, DirectoryManager.DeleteDirectory)
    {
    }

    internal AuditResourceDeleter(
        ILokiLogger logger,
        Action<string> evictSessions)
        : this(logger, evictSessions, DirectoryManager.DeleteDirectory)
    {
    }

    internal AuditResourceDeleter(
        ILokiLogger logger,
        Action<string> evictSessions,
        Action<string, ILogger> deleteDirectory)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(evictSessions);
        ArgumentNullException.ThrowIfNull(deleteDirectory);
        _logger = logger.ForContext(GetType());
        _evictSessions = evictSessions;
        _deleteDirectory = deleteDirectory;
    }

    /// <inheritdoc />
    public void Delete(IMainDatabaseSession session, WebsiteAudit audit)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(audit);

        try
        {
            _logger.Information("Deleting website audit {Name} {WebsiteAuditId}", audit.Name, audit.Id);
            session.ExecuteCommand(new DeleteWebsiteAuditCommand(audit.Id));

            // Historical rows are keyed only by audit id, so they are removed with plain SQL on
            // the same session.
            DeleteHistoricalData(session, audit.Id);
            // Runs after both deletes, within the same session.
            session.ExecuteCommand(new SyncProjectTagCountsCommand());
        }
        catch (Exception ex)
        {
            ex.Data["WebsiteAuditId"] = audit.Id;
            // The exception keeps the audit id in its Data and is marked as logged before it is
            // rethrown.
            DatabaseSessionFailure.MarkLogged(ex);
            throw;
        }

        // Reached only when every database step succeeded; a later directory failure never undoes
        // those deletes.
        DeleteAuditDirectory(audit);
    }

    private static void DeleteHistoricalData(IMainDatabaseSession session, long websiteAuditId)
    {
        const string sql = @"DELETE FROM WebsiteAuditHistoricalData WHERE WebsiteAuditId = @WebsiteAuditId";
        session.Execute(sql, new { WebsiteAuditId = websiteAuditId });
    }

    private void DeleteAuditDirectory(WebsiteAudit audit)
    {
        // An empty path, or a directory that no longer exists, is logged as a warning and treated
        // as finished, not as an error.
        if (string.IsNullOrEmpty(audit.DataDirectoryPath))
        {
            _logger.Warning("Data directory path is null or empty for audit {WebsiteAuditId}", audit.Id);
            return;
        }

        if (!Directory.Exists(audit.DataDirectoryPath))
        {
            _logger.Warning("Data directory does not exist for audit {WebsiteAuditId}: {DataDirectory}", audit.Id, audit.DataDirectoryPath);
            return;
        }

        try
        {
            // Eviction comes before deletion, so cached sessions for this path are dropped before
            // its files are removed.
            _evictSessions(audit.DataDirectoryPath);
            _deleteDirectory(audit.DataDirectoryPath, _logger);
            _logger.Information("Deleted audit data directory {WebsiteAuditId}: {DataDirectory}", audit.Id, audit.DataDirectoryPath);
        }
        catch (Exception ex)
        {
            // The failure is swallowed with a warning, so Delete returns normally once the
            // database rows are gone.
            _logger.Warning(ex, "Failed to delete audit data directory {WebsiteAuditId}: {DataDirectory}; OrphanedAuditDataCleaner will reclaim", audit.Id, audit.DataDirectoryPath);
        }
    }
}
