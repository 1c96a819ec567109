/*
 * Counts the distinct Hash values in NearDuplicateContent, where each stored pair carries its pair
 * key.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class GetNearDuplicateCountQuery(long websiteAuditCrawlId) : IDatabaseQuery<int>
{
    public int Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        // The inner GROUP BY gives one row per Hash, and the outer COUNT counts those rows.
        var sql = @"SELECT COUNT(0) FROM (SELECT COUNT(0) FROM NearDuplicateContent GROUP BY Hash) As Total";
        
        return connection.ExecuteScalar<int>(sql, null, transaction);
    }
}
