/*
 * Lists, a page at a time, the URL resources that NearDuplicateContent records against the given
 * id, each with its stored similarity. Page numbers start at 1, so page 2 with size 100 skips 100
 * rows.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchNearDuplicateContentByUrlIdQuery : IDatabaseQuery<List<DuplicateUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;
    private readonly long _id;

    public FetchNearDuplicateContentByUrlIdQuery(long id, int pageNumber = 1, int pageSize = 100)
    {
        _id = id;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<DuplicateUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var skip = (_pageNumber - 1) * _pageSize;

        // Filtering on DuplicateUrlId and joining through UrlId lists the UrlId side of each pair.
        // Similarity is aliased so Dapper maps it by name.
        return connection.Query<DuplicateUrl>($@"
                    SELECT Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical, IsPartOfPaginationSeries, ndc.Similarity as 'Similarity'
                    FROM UrlResource u
                    INNER JOIN NearDuplicateContent ndc ON ndc.UrlId = u.Id
                    WHERE ndc.DuplicateUrlId = @Id
                    ORDER BY URL LIMIT {_pageSize} OFFSET {skip}", new
                {
                    Id = _id
                }, transaction)
            .AsList();
    }
}
