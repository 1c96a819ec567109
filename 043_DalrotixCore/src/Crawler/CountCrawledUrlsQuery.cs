/*
 * Counts the rows in the UrlResource table with a single scalar query, run on the caller's
 * connection inside the given transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Crawler
{
    class CountCrawledUrlsQuery : IDatabaseQuery<int>
    {
        public int Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var sqlCommand = "SELECT COUNT(0) FROM UrlResource";

            return connection.ExecuteScalar<int>(sqlCommand, transaction: transaction);
        }
    }
}
