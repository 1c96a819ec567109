/*
 * Returns, as an immutable list, every Scheduled = 1 audit due at or before the current local time
 * whose LatestStatus is outside the listed codes.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.WebsiteAuditor.Auditing.Queries;

public sealed class GetScheduledAuditsQuery : IDatabaseQuery<IImmutableList<WebsiteAudit>>
{
    public IImmutableList<WebsiteAudit> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = "SELECT * FROM WebsiteAudit " +
                  "WHERE Scheduled = 1 AND ScheduledDateTime <= @Now " +
                  "AND LatestStatus NOT IN (3,4,5,6, 11, 12, 17, 18)";

        // An empty result gives an empty list, not null.
        return connection.Query<WebsiteAudit>(sql, new { Now = DateTime.Now }).ToImmutableList();
    }
}
