/*
 * Counts every UrlResource row whose DuplicateTitleAndMetaDescriptionCount is above zero. The
 * count is read as a single scalar inside the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateTitlesAndMetaDescriptionsCountQuery : IDatabaseQuery<int>
{
    public FetchDuplicateTitlesAndMetaDescriptionsCountQuery(long websiteAuditCrawlId) { }

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        return connection.ExecuteScalar<int>(@"SELECT COUNT(0) FROM UrlResource WHERE DuplicateTitleAndMetaDescriptionCount > 0", transaction: transaction);
    }
}
