/*
 * Reads one page of ParsedScript rows for a listing, sorted by UnusedPercentage and then by Wasted
 * (OrginalSize minus UsedSize), both descending. CodeCoverageListColumns supplies the trailing
 * columns, so Dapper can still map rows from an older schema.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using JetBrains.Annotations;

using Serilog;
using Dalrotix.Core.Frontend;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Queries
{
    [UsedImplicitly]
    public sealed class FetchParsedScriptsQuery :
        IDatabaseQuery<List<ParsedScript>>
    {
        private readonly int _pageNumber;
        private readonly int _pageSize;

        public FetchParsedScriptsQuery(int pageNumber = 0, int pageSize = 100)
        {
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        public List<ParsedScript> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Read the columns this database actually has, so an older one still lists.
            var optional = CodeCoverageListColumns.Select(connection, transaction, "ParsedScript");
            var query = $"SELECT Id, Url, UrlHash, OrginalSize, UnusedPercentage, UsedSize, IncomingReferences, WastedIncomingReferences, (OrginalSize - UsedSize) as Wasted, {optional} FROM ParsedScript ORDER BY UnusedPercentage DESC, Wasted DESC";

            query += $" LIMIT {_pageSize}";

            // Pages are counted from 1. Page 0 and page 1 both skip nothing, and page 3 with size
            // 100 skips 200.
            var skip = 0;
            if (_pageNumber > 0)
            {
                skip = (_pageNumber - 1) * _pageSize;
            }

            // No OFFSET clause is added when nothing is skipped.
            if (skip > 0)
            {
                query += $" OFFSET {skip}";
            }

            return connection.Query<ParsedScript>(query).AsList();
        }
    }
}
