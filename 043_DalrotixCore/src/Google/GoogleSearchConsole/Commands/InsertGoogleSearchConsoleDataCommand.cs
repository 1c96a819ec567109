/*
 * Writes a batch of Search Console data items to the database with one statement, run on the
 * caller's connection and inside its transaction.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Google.GoogleSearchConsole.Commands
{
    public sealed class InsertGoogleSearchConsoleDataCommand : DatabaseCommandBase
    {
        private readonly List<GoogleSearchConsoleData> _urls;

        public InsertGoogleSearchConsoleDataCommand(List<GoogleSearchConsoleData> urls)
        {
            _urls = urls;
        }

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // The builder turns the whole list into a single SQL string, so no parameters are
            // passed to Execute. The list is held by reference, so items changed after
            // construction are written as they stand when Execute runs.
            var sql = SqliteSqlBuilder.BulkInsert(_urls);
            connection.Execute(sql, null, transaction);
        }
    }
}
