/*
 * Deletes one crawl: first its database row through the caller's session, then its data directory,
 * then its archive objects through the legacy archive deleter. If the row delete fails, the
 * exception is tagged with the crawl id and URL, marked as logged and rethrown, and nothing on
 * disk or in the archive is touched. Directory removal evicts cached sessions for the path before
 * deleting it, and any failure there is only logged. The archive delete is awaited last, and this
 * class does not catch its errors.
 */
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.IO;
using Dalrotix.Core.Archive;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Infrastructure;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

/// <summary>
/// Removes a crawl's row, data directory and archive objects.
/// </summary>
public sealed class CrawlResourceDeleter : ICrawlResourceDeleter
{
    private readonly ILogger _logger;
    private readonly ILegacyAwsArchiveDeleter _archiveDeleter;
    private readonly Action<string, ILogger> _deleteDirectory;
    private readonly Action<string> _evictSessions;

    /// <summary>
    /// The public constructor binds the default directory deletion and session cache eviction; the
    /// internal constructor accepts substitutes.
    /// </summary>
    public CrawlResourceDeleter(ILokiLogger logger, ILegacyAwsArchiveDeleter archiveDeleter)
        : this(logger, archiveDeleter, DirectoryManager.DeleteDirectory, ProcessDatabaseSessionCache.EvictDirectory)
    {
    }

    internal CrawlResourceDeleter(
        ILokiLogger logger,
        ILegacyAwsArchiveDeleter archiveDeleter,
        Action<string, ILogger> deleteDirectory,
        Action<string> evictSessions)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(archiveDeleter);
        ArgumentNullException.ThrowIfNull(deleteDirectory);
        ArgumentNullException.ThrowIfNull(evictSessions);
        _logger = logger.ForContext(GetType());
        _archiveDeleter = archiveDeleter;
        _deleteDirectory = deleteDirectory;
        _evictSessions = evictSessions;
    }

    /// <inheritdoc />
    public async Task DeleteAsync(
        IMainDatabaseSession session,
        WebsiteAuditCrawl crawl,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(crawl);

        try
        {
            _logger.Information("Deleting crawl {WebsiteAuditCrawlId} {Url}", crawl.Id, crawl.Url);
            session.ExecuteCommand(new DeleteWebsiteAuditCrawlCommand(crawl.Id));
        }
        catch (Exception ex)
        {
            ex.Data["WebsiteAuditCrawlId"] = crawl.Id;
            ex.Data["Url"] = crawl.Url;
            DatabaseSessionFailure.MarkLogged(ex);
            throw;
        }

        // Directory failures are swallowed inside the helper, so the archive delete below still
        // runs.
        TryDeleteCrawlDirectory(crawl);
        // An archive error propagates to the caller after the row has already been deleted;
        // ConfigureAwait(false) resumes without the captured context.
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
            _logger.Warning(ex, "Failed to delete crawl directory {WebsiteAuditCrawlId}: {DataDirectory}; OrphanedAuditDataCleaner will reclaim", crawl.Id, crawl.DataDirectoryPath);
        }
    }

    private void DeleteCrawlDirectory(WebsiteAuditCrawl crawl)
    {
        // A null or empty path, or a directory that no longer exists, returns quietly with no
        // warning.
        if (!crawl.DataDirectoryPath.IsNotNullOrEmpty() || !Directory.Exists(crawl.DataDirectoryPath))
        {
            return;
        }

        // Cached sessions for the path are evicted before its files are deleted.
        _evictSessions(crawl.DataDirectoryPath);
        _deleteDirectory(crawl.DataDirectoryPath, _logger);
        _logger.Information("Deleted crawl directory {WebsiteAuditCrawlId} {CrawlDirectory}", crawl.Id, crawl.DataDirectoryPath);
    }
}
