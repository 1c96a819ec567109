using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Queries;

/// <summary>
/// Fetches website audits eligible for path repair — those with a missing
/// <c>DataDirectoryPath</c> or <c>FileDirectoryPath</c> column — non-imported,
/// non-archived, not AWS-archived and not in an excluded <c>LatestStatus</c>.
/// </summary>
public sealed class FetchWebsiteAuditsForMaintenanceQuery : IDatabaseQuery<List<WebsiteAudit>>
{
    public List<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Audits whose latest status is in this list are never fetched, so they are never
        // repaired. A finished audit is not excluded: its missing path is repaired like any other.
        var excludedStates = new List<WebsiteAuditorStatus>();
        // COALESCE makes a NULL flag or status count as 0, so rows with unset columns are still
        // eligible; Dapper expands the list parameter into an IN list.
        var results = connection.Query<WebsiteAudit>(@"SELECT * FROM WebsiteAudit
WHERE (DataDirectoryPath IS NULL OR DataDirectoryPath = '' OR
       FileDirectoryPath IS NULL OR FileDirectoryPath = '') AND
      COALESCE(Imported, 0) = 0 AND
      COALESCE(Archived, 0) = 0 AND
      COALESCE(AwsArchiveState, 0) = 0 AND
      COALESCE(LatestStatus, 0) NOT IN @ExcludedStates", new
            {
                ExcludedStates = excludedStates
            }, transaction);

        return results.AsList();
    }
}
