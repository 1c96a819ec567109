/*
 * Fetches the single ParsedStyleSheet row for one UrlHash, or null when none matches.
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
    public sealed class GetParsedStyleSheetQuery :
        IDatabaseQuery<ParsedStyleSheet> 
    {
        private readonly long _urlHash;
        public GetParsedStyleSheetQuery(long urlHash, ILogger logger) 
        {
            _urlHash = urlHash;
        }

        public ParsedStyleSheet Execute(IDbConnection connection, IDbTransaction transaction)
        {
            const string sql = "SELECT * FROM ParsedStyleSheet WHERE UrlHash = @UrlHash";

            // SELECT * maps every stored column. FirstOrDefault yields null on no match and the
            // first row when there are duplicates.
            return connection.Query<ParsedStyleSheet>(sql, new { UrlHash = _urlHash }).FirstOrDefault();
        }
    }
}
