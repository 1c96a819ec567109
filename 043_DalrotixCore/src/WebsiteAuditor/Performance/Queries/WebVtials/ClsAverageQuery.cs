/*
 * Returns the mean cumulative layout shift as a decimal through ExecuteScalarSafe, using only URL
 * resources that have a value.
 */
using System.Data;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Performance.Queries.WebVtials;

public class ClsAverageQuery : ISavedDatabaseQuery<decimal>
{
    public decimal Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Null values are filtered out, so rows without a measurement do not count toward the
        // average.
        string query = @"SELECT AVG(CumulativeLayoutShift)
                                FROM UrlResource
                                WHERE CumulativeLayoutShift IS NOT NULL";

        return connection.ExecuteScalarSafe<decimal>(query, transaction: transaction);
    }
}
