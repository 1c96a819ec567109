/*
 * Deletes one crawl's resources in order: the database row through the caller's session, then its
 * data directory on disk, then its archive through ILegacyAwsArchiveDeleter. A failed row delete
 * is logged and rethrown before anything else is touched. A failed directory delete is only logged
 * as a warning, and archive failures propagate to the caller. Directory removal goes through an
 * injected delegate: the public constructor wires DirectoryManager.DeleteDirectory, and the
 * internal one accepts any routine.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Core.Archive;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ProductionDirectoryManager = Dalrotix.Common.IO.DirectoryManager;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

public sealed class CrawlResourceDeleter : ICrawlResourceDeleter
{
    private readonly ILokiLogger _logger;
    private readonly ILegacyAwsArchiveDeleter _archiveDeleter;
    /// <summary>
    /// Receives the directory path and the logger, in that order.
    /// </summary>
    private readonly Action<string, Serilog.ILogger> _deleteDirectory;

    public CrawlResourceDeleter(
        ILokiLogger logger,
        ILegacyAwsArchiveDeleter archiveDeleter)
        : this(logger, archiveDeleter, ProductionDirectoryManager.DeleteDirectory)
    {
    }

    /// <summary>
    /// Internal constructor that lets code in the same assembly supply a different directory delete
    /// routine.
    /// </summary>
    internal CrawlResourceDeleter(
        ILokiLogger logger,
        ILegacyAwsArchiveDeleter archiveDeleter,
        Action<string, Serilog.ILogger> deleteDirectory)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(archiveDeleter);
        ArgumentNullException.ThrowIfNull(deleteDirectory);

        _logger = logger;
        _archiveDeleter = archiveDeleter;
        _deleteDirectory = deleteDirectory;
    }

    public async Task DeleteAsync(
        IMainDatabaseSession session,
        WebsiteAuditCrawl crawl,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(crawl);

        try
        {
            _logger.Information("[CrawlResourceDeleter.DeleteAsync] Deleting crawl {Id} {Url}", crawl.Id, crawl.Url);
            session.ExecuteCommand(new DeleteWebsiteAuditCrawlCommand(crawl.Id));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "[CrawlResourceDeleter.DeleteAsync] Error deleting website audit crawl {CrawlId}", crawl.Id);
            throw;
        }

        // Directory removal is past the point of no return - the DB row is
        // gone. If it fails, OrphanedAuditDataCleaner reclaims the disk
        // later, so log and move on rather than
        // surfacing a non-retriable failure that would leave the audit
        // stuck in Dalrotix_Deleting forever.
        TryDeleteCrawlDirectory(crawl);

        // Runs last and is not wrapped, so its exceptions reach the caller even though the row is
        // already deleted. This is the only step that receives the cancellation token.
        await _archiveDeleter.DeleteCrawlArchiveAsync(crawl, cancellationToken).ConfigureAwait(false);
    }

    private void TryDeleteCrawlDirectory(WebsiteAuditCrawl crawl)
    {
        try
        {
            DeleteCrawlDirectory(crawl);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex,
                "[CrawlResourceDeleter.TryDeleteCrawlDirectory] Failed to delete crawl directory {CrawlId}; OrphanedAuditDataCleaner will reclaim",
                crawl.Id);
        }
    }

    private void DeleteCrawlDirectory(WebsiteAuditCrawl crawl)
    {
        // A null or empty path, or a directory that no longer exists, counts as done. It returns
        // quietly without calling the delegate or logging.
        if (!crawl.DataDirectoryPath.IsNotNullOrEmpty() || !Directory.Exists(crawl.DataDirectoryPath))
        {
            return;
        }

        _deleteDirectory(crawl.DataDirectoryPath, _logger);
        // Logged only if the delegate returned without throwing.
        _logger.Information(
            "[CrawlResourceDeleter.DeleteCrawlDirectory] Deleted crawl directory {Id} {CrawlDirectory}",
            crawl.Id, crawl.DataDirectoryPath);
    }
}
