/*
 * Looks up the ParsedScript row whose UrlHash matches and returns it, or null when there is none.
 */
using System.Data;
using System.Linq;
using Dapper;
using JetBrains.Annotations;

using Serilog;
using Dalrotix.Core.Frontend;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Queries
{
    [UsedImplicitly]
    public sealed class GetParsedScriptQuery :
        IDatabaseQuery<ParsedScript>
    {
        private readonly long _urlHash;
        public GetParsedScriptQuery(long urlHash, ILogger logger)
        {
            _urlHash = urlHash;
        }

        public ParsedScript Execute(IDbConnection connection, IDbTransaction transaction)
        {
            const string sql = "SELECT * FROM ParsedScript WHERE UrlHash = @UrlHash";

            // SELECT * lets Dapper fill every column the table has. If several rows match, the
            // first is returned.
            return connection.Query<ParsedScript>(sql, new { UrlHash = _urlHash }).FirstOrDefault();
        }
    }
}
