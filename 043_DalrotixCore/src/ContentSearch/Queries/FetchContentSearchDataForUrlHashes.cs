/*
 * Fetches every ContentSearchData row whose UrlHash is in a given set of page URL hashes.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.ContentSearch.Queries
{
    public sealed class FetchContentSearchDataForUrlHashes : IDatabaseQuery<List<ContentSearchData>>
    {
        private readonly IEnumerable<long> _urlHashes;

        public FetchContentSearchDataForUrlHashes(IEnumerable<long> urlHashes)
        {
            _urlHashes = urlHashes;
        }

        public List<ContentSearchData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Dapper expands the @UrlHashes sequence into one parameter per hash when the query
            // runs, so the stored sequence is only enumerated at that point.
            var sql = @"SELECT * FROM ContentSearchData WHERE UrlHash IN @UrlHashes";
            var param = new { UrlHashes = _urlHashes };

            return connection.Query<ContentSearchData>(sql, param, transaction).AsList();
        }
    }
}
