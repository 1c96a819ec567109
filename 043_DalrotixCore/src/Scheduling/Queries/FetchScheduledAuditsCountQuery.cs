/*
 * Counts WebsiteAudit rows with Scheduled = 1 through Dapper, as one scalar run on the caller's
 * connection and inside its transaction.
 */
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.Scheduling.Queries
{
    class FetchScheduledAuditsCountQuery : IDatabaseQuery<int>
    {
        public int Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return connection.ExecuteScalar<int>(@"SELECT COUNT(0) FROM WebsiteAudit WHERE Scheduled = 1",
                new { }, transaction);
        }
    }
}
