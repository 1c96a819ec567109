/*
 * Lists, a page at a time, the other URLs whose title hash and meta description hash both equal
 * the given URL's. It leaves out that URL by Id and applies the fixed filters on UrlType,
 * CrawlStatus, ContentType and IndexableStatus.
 */
using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateTitleAndMetaDescriptionsByUrlIdQuery : IDatabaseQuery<List<DuplicateUrl>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;
    private readonly long _id;
    private readonly long _titleHash;
    private readonly long _metaDescriptionHash;

    public FetchDuplicateTitleAndMetaDescriptionsByUrlIdQuery(long id, long titleHash, long metaDescriptionHash, int pageNumber = 1, int pageSize = 100)
    {
        _id = id;
        _titleHash = titleHash;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
        _metaDescriptionHash = metaDescriptionHash;
    }

    public List<DuplicateUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Page 1 starts at offset 0; page 4 with size 25 gives offset 75.
        var offset = (_pageNumber - 1) * _pageSize;
        // Both hashes must match, and only rows flagged by DuplicateTitleAndMetaDescriptionCount >
        // 0 are kept, sorted by URL so pages follow one another.
        return connection.Query<DuplicateUrl>($@"
                    SELECT Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical, IsPartOfPaginationSeries
                    FROM UrlResource
                    WHERE TitleHash = @TitleHash AND MetaDescriptionHash = @MetaDescriptionHash AND DuplicateTitleAndMetaDescriptionCount > 0 AND Id <> @Id AND UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                    ORDER BY URL LIMIT {_pageSize} OFFSET {offset}", new { MetaDescriptionHash = _metaDescriptionHash, TitleHash = _titleHash, Id = _id }, transaction).AsList();
    }

}
