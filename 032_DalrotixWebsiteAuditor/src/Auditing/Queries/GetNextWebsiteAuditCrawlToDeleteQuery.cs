using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Queries;

/// <summary>
/// Returns one crawl in a deletion status (DeleteRequested, as the delete actions set it, or Deleting) that is not in ExcludedIds and not being archived, or null
/// when none remains.
/// </summary>
public sealed class GetNextWebsiteAuditCrawlToDeleteQuery(
    DateTime? now = null,
    IReadOnlyCollection<long>? excludedIds = null
) : IDatabaseQuery<WebsiteAuditCrawl?>
{
    /// <summary>
    /// An empty collection stands in for null, so the NOT IN parameter always has a value.
    /// </summary>
    public IReadOnlyCollection<long> ExcludedIds { get; } = excludedIds ?? Array.Empty<long>();

    public WebsiteAuditCrawl? Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // `c` aliases WebsiteAuditCrawl for the archiving/deletion guard, so a crawl
        // that is still being archived is not picked up.
        var (archivingState, archivingStaleBefore) =
            ActiveArchivingDeletionGuard.Parameters(now ?? DateTime.Now);
        // The guard SQL reads @ArchivingState and @ArchivingStaleBefore, so those names must
        // match the parameters passed below. A fixed now makes the cutoff reproducible.
        return connection.Query<WebsiteAuditCrawl>(
                $@"SELECT Id, WebsiteAuditId, Url, DataDirectoryPath, Status, ArchiveState
FROM WebsiteAuditCrawl AS c
WHERE Status IN @Statuses
  AND Id NOT IN @ExcludedIds
  AND {ActiveArchivingDeletionGuard.NotBeingArchivedSql("c")}
LIMIT 1",
                new
                {
                    Statuses = WebsiteAuditorStatuses.DeletionStatuses,
                    ExcludedIds,
                    ArchivingState = archivingState,
                    ArchivingStaleBefore = archivingStaleBefore
                },
                transaction
            )
            .FirstOrDefault();
    }
}
