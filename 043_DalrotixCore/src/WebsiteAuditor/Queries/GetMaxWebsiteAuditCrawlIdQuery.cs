/*
 * Returns the highest Id in WebsiteAuditCrawl from a single MAX scalar query run within the
 * supplied transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class GetMaxWebsiteAuditCrawlIdQuery : IDatabaseQuery<int>
{
    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.ExecuteScalar<int>("SELECT MAX(Id) FROM WebsiteAuditCrawl", new { }, transaction);
    }
}
