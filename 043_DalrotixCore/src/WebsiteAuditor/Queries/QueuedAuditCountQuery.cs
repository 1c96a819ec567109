/*
 * Counts crawl rows whose Status equals Queued; returns 0 when none match.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class QueuedAuditCountQuery : IDatabaseQuery<int>
{
    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        const string q = "SELECT COUNT(0) FROM WebsiteAuditCrawl WHERE Status = @Queued";
        return connection.ExecuteScalar<int>(q, new { Queued = WebsiteAuditorStatus.Queued }, transaction);
    }
}
