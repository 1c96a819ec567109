/*
 * Returns one audit whose LatestStatus is Deleting, or null when there is none.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Queries;

public sealed class GetWebsiteAuditToDeleteQuery : IDatabaseQuery<WebsiteAudit>
{
    public WebsiteAudit Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // LIMIT 1 with no ORDER BY, so when several audits match, the query does not fix which one
        // is returned.
        return connection.Query<WebsiteAudit>(@"SELECT *
FROM
    WebsiteAudit
WHERE
    LatestStatus = @Status
LIMIT 1", new { Status = WebsiteAuditorStatus.Deleting }, transaction).FirstOrDefault();
    }
}
