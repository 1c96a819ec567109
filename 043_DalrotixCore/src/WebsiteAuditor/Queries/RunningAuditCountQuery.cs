/*
 * Counts crawls whose Status is in the active set listed below, which includes the requested,
 * starting and creating states. COUNT yields a single row, so ORDER BY and LIMIT 1 do not cap the
 * number returned.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class RunningAuditCountQuery : IDatabaseQuery<int>
{
    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var auditStatuses = new List<WebsiteAuditorStatus>
        {
            WebsiteAuditorStatus.Resuming,
            WebsiteAuditorStatus.Running,
            WebsiteAuditorStatus.Starting,
            WebsiteAuditorStatus.StopRequested,
            WebsiteAuditorStatus.PauseRequested,
            WebsiteAuditorStatus.Initializing,
            WebsiteAuditorStatus.Creating,
        };

        const string sql = "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE Status IN @Status ORDER BY Id LIMIT 1";
        return connection.ExecuteScalar<int>(sql, new { Status = auditStatuses }, transaction);
    }
}
