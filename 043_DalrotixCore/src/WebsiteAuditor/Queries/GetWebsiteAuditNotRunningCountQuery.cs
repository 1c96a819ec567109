/*
 * Counts non-imported audits whose LatestStatus is outside the same eight busy states used by the
 * crawl version. It reads the audit table, so each audit counts once however many crawls it has,
 * and 0 comes back when none match.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetWebsiteAuditNotRunningCountQuery : IDatabaseQuery<int>
{
    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var runningStates = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.Initializing,
            WebsiteAuditorStatus.Starting,
            WebsiteAuditorStatus.Running,
            WebsiteAuditorStatus.PauseRequested,
            WebsiteAuditorStatus.StopRequested,
            WebsiteAuditorStatus.CancelRequested,
            WebsiteAuditorStatus.DeleteRequested,
            WebsiteAuditorStatus.Deleting
        };

        var queryString = "SELECT COUNT(0) FROM WebsiteAudit WHERE Imported = 0 AND LatestStatus NOT IN @States";
        
        return connection.ExecuteScalar<int>(queryString, new { States = runningStates }, transaction);
    }
}
