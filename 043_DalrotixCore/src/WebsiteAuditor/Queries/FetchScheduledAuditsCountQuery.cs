/*
 * Counts the website audits flagged Scheduled = 1 and reads the result as a single integer with
 * ExecuteScalar.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchScheduledAuditsCountQuery : IDatabaseQuery<int>
{
    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.ExecuteScalar<int>("SELECT COUNT(0) FROM WebsiteAudit WHERE Scheduled = 1", new { });
    }
}
