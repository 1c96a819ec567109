/*
 * Dapper query that returns whole WebsiteAudit rows in which the data or file directory path is
 * null or empty and which are not imported, archived or AWS-archived. Rows whose latest status is
 * Revoked or Archived are excluded. A null status is coalesced to 0 before the NOT IN test, and
 * Dapper expands the list parameter into that IN list.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.HouseKeeping.WebsiteAuditPaths.Queries;

public sealed class FetchWebsiteAuditsForMaintenanceQuery : IDatabaseQuery<List<WebsiteAudit>>
{
  public List<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
  {
    var excludedStates = new List<WebsiteAuditorStatus>
    {
      WebsiteAuditorStatus.Revoked,
      WebsiteAuditorStatus.Archived,
    };

    return
      connection.Query<WebsiteAudit>(
        @"SELECT * FROM WebsiteAudit
WHERE (DataDirectoryPath IS NULL OR DataDirectoryPath = '' OR
       FileDirectoryPath IS NULL OR FileDirectoryPath = '') AND
      COALESCE(Imported, 0) = 0 AND
      COALESCE(Archived, 0) = 0 AND
      COALESCE(AwsArchiveState, 0) = 0 AND
      COALESCE(LatestStatus, 0) NOT IN @ExcludedStates",
        new { ExcludedStates = excludedStates },
        transaction).AsList();
  }
}
