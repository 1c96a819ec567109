/*
 * Sets FoundInGoogleSearchConsole to 1 on each UrlResource row whose UrlHash matches an entry in
 * the given list. Dapper runs the UPDATE once per list element, all inside one transaction. An
 * entry whose hash matches no row changes nothing.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Commands
{
    internal class UpdateFoundInGoogleSearchConsoleCommand : DatabaseCommandBase
    {
        private readonly List<UpdateFoundInEntry> _urls;

        public UpdateFoundInGoogleSearchConsoleCommand(List<UpdateFoundInEntry> urls)
        {
            _urls = urls;
        }

        public override void Execute(IDbConnection connection)
        {
            ExecuteWithTransaction(connection, transaction =>
            {
                var sql = $"UPDATE UrlResource SET FoundInGoogleSearchConsole = 1 WHERE UrlHash = @UrlHash";

                connection.Execute(sql, _urls, transaction);
            });
        }
    }
}
