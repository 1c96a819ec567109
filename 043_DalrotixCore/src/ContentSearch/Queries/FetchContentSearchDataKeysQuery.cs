/*
 * Lists each distinct pair of Term and KeyHash stored in ContentSearchData, ignoring rows whose
 * Term is null. A term stored under two key hashes appears twice. Dapper maps the rows by column
 * name into ContentSearchDataKey records.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.ContentSearch.Queries;

public class FetchContentSearchDataKeysQuery : IDatabaseQuery<List<FetchContentSearchDataKeysQuery.ContentSearchDataKey>>
{
    public List<ContentSearchDataKey> Execute(IDbConnection connection, IDbTransaction? transaction)
    {
        const string sql = @"
                SELECT
                    Term,
                    KeyHash
                FROM ContentSearchData
                WHERE Term IS NOT NULL
                GROUP BY Term, KeyHash";

        // An empty anonymous object passes no parameters; an empty table gives an empty list.
        return connection.Query<ContentSearchDataKey>(sql, new { }, transaction).AsList();
    }

    public record ContentSearchDataKey
    {
        public string? Term { get; set; }
        public int KeyHash { get; set; }
    }
}
