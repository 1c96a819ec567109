/*
 * Lists, one page at a time, the other URL resources whose body text hash equals the given hash,
 * leaving out the resource with the given id. The constructor only stores the id, hash and paging
 * values. Execute turns the page number into a row offset and runs one Dapper query inside the
 * caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateContentByUrlIdQuery : IDatabaseQuery<List<DuplicateUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;
    private readonly long _id;
    private readonly long _bodyTextHash;

    public FetchDuplicateContentByUrlIdQuery(long id, long bodyTextHash, int pageNumber = 1, int pageSize = 100)
    {
        _id = id;
        _bodyTextHash = bodyTextHash;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<DuplicateUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Page numbers start at 1: page 3 with size 100 gives skip 200, so rows 201 to 300 in URL
        // order come back.
        var skip = (_pageNumber - 1) * _pageSize;

        return connection.Query<DuplicateUrl>($@"
                    SELECT Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical, IsPartOfPaginationSeries
                    FROM UrlResource
                    WHERE BodyTextHash = @BodyTextHash AND DuplicateContentCount > 0 AND Id <> @Id AND UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                    ORDER BY URL LIMIT {_pageSize} OFFSET {skip}", new
                {
                    BodyTextHash = _bodyTextHash,
                    Id = _id
                }, transaction)
            .AsList();
    }
}
