/*
 * Reads one page of projects for the list view. It skips imported rows and rows whose LatestStatus
 * is in DeletionStatuses, and optionally filters by a substring of Url or Name. Favourites come
 * first, then the most recently crawled. GetProjectListCountQuery applies the same filter so the
 * total matches these pages.
 */
using System.Collections.Immutable;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using static Dalrotix.Core.WebsiteAuditor.WebsiteAuditorStatuses;

namespace Dalrotix.Api.Core.Projects.Queries;

public sealed class FetchProjectListItemsQuery : IDatabaseQuery<IImmutableList<ProjectListItem>>
{
    private readonly string _search;
    private readonly int _pageSize;
    private readonly int _page;

    public FetchProjectListItemsQuery(string search, int page, int pageSize)
    {
        _search = search;
        _page = page;
        _pageSize = pageSize;
    }

    public IImmutableList<ProjectListItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Page numbers start at 1. For example, page 3 with pageSize 20 gives offset 40, which
        // returns rows 41 to 60.
        var offset = (_page - 1) * _pageSize;
        var hasSearch = !String.IsNullOrWhiteSpace(_search);
        // Surrounding whitespace is trimmed and the term is wrapped for LIKE, so "  shop " becomes
        // "%shop%". A blank search adds no WHERE clause, and the null Query parameter is then
        // unused.
        var normalisedSearch = hasSearch ? $"%{_search.Trim()}%" : null;
        var searchWhere = hasSearch ? " AND (Url LIKE @Query OR Name LIKE @Query)" : String.Empty;

        // Only the two integers are interpolated into the SQL text; the search term always goes in
        // as the @Query parameter.
        var sql =
            $"""
                    SELECT
                        Uuid,
                        Name,
                        Url,
                        NumberOfCrawls,
                        LastCrawled
                    FROM
                        WebsiteAudit
                    WHERE
                        Imported = 0
                        AND LatestStatus NOT IN @States
                        {searchWhere}
                    ORDER BY
                        IsFavorite DESC,
                        LastCrawled DESC
                    LIMIT {_pageSize} OFFSET {offset}
            """;

        // Dapper expands the DeletionStatuses collection bound to @States into the NOT IN list and
        // maps the columns to ProjectListItem properties by name.
        var items = connection.Query<ProjectListItem>(
            sql,
            new
            {
                States = DeletionStatuses,
                Query = normalisedSearch,
            },
            transaction);

        return items.ToImmutableList();
    }
}
