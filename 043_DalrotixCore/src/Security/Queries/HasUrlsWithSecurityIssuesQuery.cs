/*
 * Reports whether any UrlResource row has HasSecurityIssues set to 1. It counts the matching rows
 * and returns true when the count is above zero.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Security.Queries
{
    public sealed class HasUrlsWithSecurityIssuesQuery : IDatabaseQuery<bool>
    {
        public HasUrlsWithSecurityIssuesQuery()
        {
        }

        public bool Execute(IDbConnection connection, IDbTransaction transaction)
        {
            string sql =
                $"SELECT COUNT(0) FROM UrlResource WHERE HasSecurityIssues = 1";

            int count = connection.ExecuteScalar<int>(sql: sql);
            return count > 0;
        }
    }
}
