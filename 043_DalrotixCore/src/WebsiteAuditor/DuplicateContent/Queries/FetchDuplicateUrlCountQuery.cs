/*
 * Counts every UrlResource row whose DuplicateUrlCount is above zero. The count is returned as a
 * single scalar read inside the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateUrlCountQuery : IDatabaseQuery<int>
{
    public FetchDuplicateUrlCountQuery(long websiteAuditCrawlId) { }

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.ExecuteScalar<int>(@"SELECT COUNT(0) FROM UrlResource WHERE DuplicateUrlCount > 0", new {}, transaction);
    }
}
