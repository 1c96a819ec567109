/*
 * Marks ended website audit crawls for deletion in one pass. It runs the saved-status command,
 * then fetches crawls through the retention query, and then runs a delete-status command for each
 * returned crawl id. The saved-status command runs before the fetch, whose saved-crawl branch
 * filters on SavedStatusAt.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing.Commands;
using Dalrotix.WebsiteAuditor.Auditing.Queries;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

/// <summary>
/// Default <see cref="IAuditMarker"/>: stamps saved-status timestamps and queues
/// eligible audits for deletion via the existing query/command pipeline.
/// </summary>
public sealed class AuditMarker : IAuditMarker
{
    private readonly IMainDatabaseSession _session;
    private readonly DalrotixConfig _dalrotixConfig;

    public AuditMarker(IMainDatabaseSession session, DalrotixConfig dalrotixConfig, ILokiLogger logger)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(dalrotixConfig);
        ArgumentNullException.ThrowIfNull(logger);

        _session = session;
        _dalrotixConfig = dalrotixConfig;
    }

    public void MarkEligibleForDeletion(CancellationToken cancellationToken)
    {
        // A cancellation before the start skips even the saved-status command.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        _session.ExecuteCommand(
            new UpdateWebsiteAuditCrawlSavedStatusAtCommand()
        );

        // IsCloud picks the retention window: 14 days in cloud, 30 on desktop. For example, a
        // crawl saved 20 days ago qualifies only in cloud.
        var crawlsToDelete = _session.Query(
            new FetchWebsiteAuditCrawlsForDeletionQuery(_dalrotixConfig.IsCloud)
        );

        if (crawlsToDelete == null || crawlsToDelete.Count == 0)
        {
            return;
        }

        // Cancellation is checked before each crawl, so crawls already marked stay marked and the
        // rest wait for a later call. A crawl in both result lists gets its command twice.
        foreach (var crawlToDelete in crawlsToDelete)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _session.ExecuteCommand(
                new UpdateWebsiteAuditCrawlsDeleteStatusCommand(crawlToDelete.Id)
            );
        }
    }
}
