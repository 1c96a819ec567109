/*
 * Answers whether any Search Console data is stored, by counting every row of the table within the
 * caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google.GoogleSearchConsole.Queries
{
    public sealed class HasGoogleSearchConsoleDataQuery : IDatabaseQuery<bool>
    {
        public bool Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var count = connection.ExecuteScalar<int>(
                "SELECT COUNT(0) FROM GoogleSearchConsoleData",
                null,
                transaction);

            // Any row gives true, and an empty table gives false.
            return count > 0;
        }
    }
}
