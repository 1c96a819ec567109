/*
 * Counts URL resources with a positive DuplicateH1Count and returns the total as one scalar within
 * the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateHeaderOneCountQuery : IDatabaseQuery<int>
{
    private readonly long _websiteAuditCrawlId;

    public FetchDuplicateHeaderOneCountQuery(long websiteAuditCrawlId)
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
    }
    
    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // COUNT(0) counts rows regardless of column values, so no matching rows gives 0.
        return connection.ExecuteScalar<int>(@"SELECT COUNT(0) FROM UrlResource WHERE DuplicateH1Count > 0",
            new { WebsiteAuditCrawlId = _websiteAuditCrawlId }, transaction);
    }
}
