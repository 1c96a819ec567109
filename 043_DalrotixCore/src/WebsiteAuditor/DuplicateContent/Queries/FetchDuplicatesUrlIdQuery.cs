/*
 * Lists, a page at a time, the other URLs whose title hash equals the given URL's and that are
 * flagged by DuplicateTitleCount > 0. It leaves out that URL by Id and applies the same fixed
 * filters as the other by-URL queries.
 */
using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicatesUrlIdQuery : IDatabaseQuery<List<DuplicateUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;
    private readonly long _id;
    private readonly long _titleHash;

    public FetchDuplicatesUrlIdQuery(long id, long titleHash, int pageNumber = 1, int pageSize = 100)
    {
        _id = id;
        _titleHash = titleHash;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<DuplicateUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Page 1 gives offset 0; page 5 with size 20 gives offset 80.
        var offset = (_pageNumber - 1) * _pageSize;
        return connection.Query<DuplicateUrl>($@"
                    SELECT Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical, IsPartOfPaginationSeries
                    FROM UrlResource
                    WHERE TitleHash = @TitleHash AND DuplicateTitleCount > 0 AND Id <> @Id AND UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                    ORDER BY URL LIMIT {_pageSize} OFFSET {offset}", new { TitleHash = _titleHash, Id = _id }, transaction).AsList();
    }

}
