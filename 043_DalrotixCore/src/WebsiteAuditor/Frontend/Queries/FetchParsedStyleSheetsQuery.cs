/*
 * Reads one page of ParsedStyleSheet rows, sorted with the most unused and most wasted bytes
 * first. The optional columns are chosen per schema, so an older database still maps.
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
    public sealed class FetchParsedStyleSheetsQuery :
        IDatabaseQuery<List<ParsedStyleSheet>>
    {
        private readonly int _pageNumber;
        private readonly int _pageSize;

        public FetchParsedStyleSheetsQuery(int pageNumber = 0, int pageSize = 100)
        {
            _pageNumber = pageNumber;
            _pageSize = pageSize;
        }

        public List<ParsedStyleSheet> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var optional = CodeCoverageListColumns.Select(connection, transaction, "ParsedStyleSheet");
            var query = $"SELECT Id, Url, UrlHash, OrginalSize, UnusedPercentage, UsedSize, IncomingReferences, WastedIncomingReferences, (OrginalSize - UsedSize) as Wasted, {optional} FROM ParsedStyleSheet ORDER BY UnusedPercentage DESC, Wasted DESC";

            query += $" LIMIT {_pageSize}";

            // Pages start at 1. Page 0 and page 1 both give offset 0, and page 2 with size 50
            // skips 50.
            var skip = 0;
            if (_pageNumber > 0)
            {
                skip = (_pageNumber - 1) * _pageSize;
            }

            if (skip > 0)
            {
                // The OFFSET clause comes after LIMIT, which is the order SQLite requires.
                query += $" OFFSET {skip}";
            }

            return connection.Query<ParsedStyleSheet>(query).AsList();
        }
    }
}
