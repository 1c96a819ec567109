/*
 * Counts WebsiteAudit rows that are not imported and whose latest status is outside the deletion
 * statuses, optionally narrowed by a search on Url or Name.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using static Dalrotix.Core.WebsiteAuditor.WebsiteAuditorStatuses;

namespace Dalrotix.Api.Core.Projects.Queries;

public sealed class GetProjectListCountQuery : IDatabaseQuery<int>
{
    private readonly string _search;

    public GetProjectListCountQuery(string search)
    {
        _search = search;
    }

    public int Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var hasSearch = !String.IsNullOrWhiteSpace(_search);
        // Trims the search and wraps it in wildcards, so " shop " becomes "%shop%" and matches
        // anywhere in the column.
        var normalisedSearch = hasSearch ? $"%{_search.Trim()}%" : null;
        // Added only with a search; otherwise the null Query parameter goes unreferenced.
        var searchWhere = hasSearch ? " AND (Url LIKE @Query OR Name LIKE @Query)" : String.Empty;

        var sql =
            "SELECT COUNT(0)\r\n                     FROM WebsiteAudit\r\n                     WHERE Imported = 0 AND LatestStatus NOT IN @States" +
            searchWhere;

        // Like the other queries, the transaction is passed here.
        return connection.ExecuteScalar<int>(
            sql,
            new
            {
                States = DeletionStatuses,
                Query = normalisedSearch,
            },
            transaction);
    }
}
