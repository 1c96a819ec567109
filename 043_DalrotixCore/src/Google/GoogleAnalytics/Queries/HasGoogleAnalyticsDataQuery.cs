/*
 * Reports whether the GaUrlData table holds at least one row, by counting its rows within the
 * caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google.GoogleAnalytics.Queries
{
    public sealed class HasGoogleAnalyticsDataQuery : IDatabaseQuery<bool>
    {
        public bool Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return connection.ExecuteScalar<int>("SELECT COUNT(0) FROM GaUrlData", transaction: transaction) > 0;
        }
    }
}
