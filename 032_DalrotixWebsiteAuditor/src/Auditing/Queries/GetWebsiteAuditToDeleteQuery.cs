using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Queries;

/// <summary>
/// Returns one audit in a deletion status (DeleteRequested, as the delete actions set it, or Deleting) that is not excluded and has no crawl still being archived,
/// or null.
/// </summary>
public sealed class GetWebsiteAuditToDeleteQuery(
    DateTime? now = null,
    IReadOnlyCollection<long>? excludedIds = null
) : IDatabaseQuery<WebsiteAudit?>
{
    /// <summary>
    /// A null exclusion list becomes empty so NOT IN always binds.
    /// </summary>
    public IReadOnlyCollection<long> ExcludedIds { get; } = excludedIds ?? Array.Empty<long>();

    public WebsiteAudit? Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // `c` aliases WebsiteAuditCrawl in the NOT EXISTS subquery, so a website audit
        // only qualifies when none of its crawls is still being archived.
        var (archivingState, archivingStaleBefore) =
            ActiveArchivingDeletionGuard.Parameters(now ?? DateTime.Now);
        // An audit with no crawls at all satisfies NOT EXISTS and qualifies straight away.
        return connection.Query<WebsiteAudit>(
                $@"SELECT *
FROM
    WebsiteAudit
WHERE
    LatestStatus IN @Statuses
    AND Id NOT IN @ExcludedIds
    AND NOT EXISTS (
        SELECT 1
        FROM WebsiteAuditCrawl AS c
        WHERE c.WebsiteAuditId = WebsiteAudit.Id
          AND NOT {ActiveArchivingDeletionGuard.NotBeingArchivedSql("c")}
    )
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
