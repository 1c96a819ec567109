/*
 * Reports whether any UrlResource row has HasSecurityIssues set to 1, by counting matches through
 * Dapper.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Website.Queries
{
    internal class HasUrlsWithSecurityIssuesQuery : IDatabaseQuery<bool>
    {
        public bool Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Runs within the given transaction.
            var amount = connection.ExecuteScalar<int>("SELECT COUNT(0) FROM UrlResource WHERE HasSecurityIssues = 1", transaction: transaction);

            // Any count above zero means true.
            return amount > 0;
        }
    }
}
