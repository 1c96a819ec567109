/*
 * Lists, one page at a time, the other URLs that share a given URL's meta description hash. It
 * leaves out that URL by its Id and keeps only rows flagged by DuplicateMetaDescriptionCount > 0
 * that pass fixed filters on UrlType, CrawlStatus, ContentType and IndexableStatus.
 */
using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateMetaDescriptionsByUrlIdQuery : IDatabaseQuery<List<DuplicateUrl>>
{

    private readonly int _pageNumber;
    private readonly int _pageSize;
    private readonly long _id;
    private readonly long _metaDescriptionHash;

    public FetchDuplicateMetaDescriptionsByUrlIdQuery(long id, long metaDescriptionHash, int pageNumber = 1, int pageSize = 100)
    {
        _id = id;
        _metaDescriptionHash = metaDescriptionHash;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<DuplicateUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Page numbers start at 1, so page 3 with the default size of 100 gives offset 200 and
        // returns rows 201 to 300.
        var offset = (_pageNumber - 1) * _pageSize;
        // Sorting by URL lets each page pick up where the previous offset ended.
        return connection.Query<DuplicateUrl>($@"
                    SELECT Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical, IsPartOfPaginationSeries
                    FROM UrlResource
                    WHERE MetaDescriptionHash = @MetaDescriptionHash AND DuplicateMetaDescriptionCount > 0 AND Id <> @Id AND UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                    ORDER BY URL LIMIT {_pageSize} OFFSET {offset}", new { MetaDescriptionHash = _metaDescriptionHash, Id = _id }, transaction).AsList();
    }
}
