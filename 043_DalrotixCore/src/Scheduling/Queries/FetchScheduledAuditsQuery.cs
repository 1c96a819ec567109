/*
 * Loads every WebsiteAudit row with Scheduled = 1, earliest ScheduledDateTime first, mapping
 * columns onto WebsiteAudit through Dapper inside the caller's transaction.
 */
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.Scheduling.Queries
{
    class FetchScheduledAuditsQuery : IDatabaseQuery<IEnumerable<WebsiteAudit>>
    {
        public IEnumerable<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // SELECT * relies on column names matching WebsiteAudit properties; Dapper leaves
            // unmatched ones unset.
            var sql = "SELECT *\n                        FROM WebsiteAudit\n                        WHERE Scheduled = 1 \n                        ORDER BY ScheduledDateTime ASC";
            return connection.Query<WebsiteAudit>(
                sql,
                new { },
                transaction
            );
        }
    }
}
