/*
 * Returns the mean time to first byte as a decimal through ExecuteScalarSafe, using only URL
 * resources that have a value.
 */
using System.Data;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials;

public class TtfbAverageQuery : ISavedDatabaseQuery<decimal>
{
    public decimal Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Only the null filter applies here, unlike TtfbAggregateQuery, which also filters on
        // UrlType, CrawlStatus and ContentType.
        string query = @"SELECT AVG(TimeToFirstByte)
                                FROM UrlResource
                                WHERE TimeToFirstByte IS NOT NULL";

        return connection.ExecuteScalarSafe<decimal>(query, transaction: transaction);
    }
}
