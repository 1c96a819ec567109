/*
 * Lists, one page at a time, the other URL resources whose first-heading hash equals the given
 * hash, leaving out the resource with the given id. The constructor only stores the id, hash and
 * paging values. Execute turns the page number into an offset and runs one Dapper query in the
 * caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateHeader1sByUrlIdQuery : IDatabaseQuery<List<DuplicateUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;
    private readonly long _id;
    private readonly long _header1Hash;

    public FetchDuplicateHeader1sByUrlIdQuery(long id, long header1Hash, int pageNumber = 1, int pageSize = 100)
    {
        _id = id;
        _header1Hash = header1Hash;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<DuplicateUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Page 1 gives skip 0; page 2 with size 50 gives skip 50, returning rows 51 to 100 in URL
        // order.
        var skip = (_pageNumber - 1) * _pageSize;

        return connection.Query<DuplicateUrl>($@"
                    SELECT Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical, IsPartOfPaginationSeries
                    FROM UrlResource
                    WHERE Header1Hash = @Header1Hash AND DuplicateH1Count > 0 AND Id <> @Id AND UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                    ORDER BY URL LIMIT {_pageSize} OFFSET {skip}", new
                {
                    Header1Hash = _header1Hash,
                    Id = _id
                }, transaction)
            .AsList();
    }
}
