/*
 * Lists, a page at a time, the other URLs that share the given URL's normalised URL hash and are
 * flagged by DuplicateUrlCount > 0. It leaves out that URL by Id and applies fixed filters on
 * UrlType, CrawlStatus, ContentType and IndexableStatus.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDuplicateUrlsByUrlIdQuery : IDatabaseQuery<List<DuplicateUrl>>
{

    private readonly int _pageNumber;
    private readonly int _pageSize;
    private readonly long _id;
    private readonly long _normalisedUrlHash;
    public FetchDuplicateUrlsByUrlIdQuery(long id, long normalisedUrlHash, int pageNumber = 1, int pageSize = 100)
    {
        _id = id;
        _normalisedUrlHash = normalisedUrlHash;
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<DuplicateUrl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // With the default page size of 100, page 2 gives offset 100.
        var offset = (_pageNumber - 1) * _pageSize;
        // Only the page size and offset, both integers, are interpolated into the SQL; the hash
        // and the Id are passed as parameters.
        return connection.Query<DuplicateUrl>($@"
                    SELECT Url, ContainPaginationsHtmlElement, ContainPaginationsCanonical, IsPartOfPaginationSeries
                    FROM UrlResource
                    WHERE NormalisedUrlHash = @NormalisedUrlHash AND DuplicateUrlCount > 0 AND Id <> @Id AND UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0
                    ORDER BY URL LIMIT {_pageSize} OFFSET {offset}", new { NormalisedUrlHash = _normalisedUrlHash, Id = _id }, transaction).AsList();
    }
}
