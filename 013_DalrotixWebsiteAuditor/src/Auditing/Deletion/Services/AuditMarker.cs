/*
 * Flags crawls as due for deletion. It runs UpdateWebsiteAuditCrawlSavedStatusAtCommand, then
 * fetches candidates using the retention picked by IsCloud, then sends one
 * UpdateWebsiteAuditCrawlsDeleteStatusCommand for each crawl found.
 */
using System;
using System.Threading;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing.Commands;
using Dalrotix.WebsiteAuditor.Auditing.Queries;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

public sealed class AuditMarker : IAuditMarker
{
    private readonly IMainDatabaseSession _session;
    private readonly DalrotixConfig _dalrotixConfig;
    private readonly ILokiLogger _logger;

    public AuditMarker(IMainDatabaseSession session, DalrotixConfig dalrotixConfig, ILokiLogger logger)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(dalrotixConfig);
        ArgumentNullException.ThrowIfNull(logger);

        _session = session;
        _dalrotixConfig = dalrotixConfig;
        _logger = logger;
    }

    public void MarkEligibleForDeletion(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            // Runs before the fetch because the fetch query filters on SavedStatusAt.
            _session.ExecuteCommand(new UpdateWebsiteAuditCrawlSavedStatusAtCommand());

            var crawlsToDelete = _session.Query(new FetchWebsiteAuditCrawlsForDeletionQuery(_dalrotixConfig.IsCloud));

            // A null or empty result ends the call without flagging anything.
            if (crawlsToDelete is null || crawlsToDelete.Count == 0)
            {
                return;
            }

            foreach (var crawl in crawlsToDelete)
            {
                // Cancellation between crawls returns at once, so the crawls after that point are
                // not flagged in this call.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                _session.ExecuteCommand(new UpdateWebsiteAuditCrawlsDeleteStatusCommand(crawl.Id));
            }
        }
        catch (Exception ex)
        {
            // Logged and rethrown, so the caller still receives the exception.
            _logger.Error(ex, "[AuditMarker.MarkEligibleForDeletion] Error occurred during marking audits deletion process");
            throw;
        }
    }
}
