/*
 * Reads one page of internal, successfully crawled HTML resources. Only the fields listed in the
 * SELECT are set on each UrlResource.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.ContentExtraction.Queries;

/// <summary>
/// Fetch a page of successful internal HTML URL resources.
/// </summary>
public sealed class FetchSuccessfulInternalHtmlUrlResource : IDatabaseQuery<List<UrlResource>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchSuccessfulInternalHtmlUrlResource(int pageNumber, int pageSize)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Page numbers start at 1. For example, page 1 gives offset 0, and page 3 with size 50
        // gives offset 100.
        var offset = (_pageNumber - 1) * _pageSize;
        // Ordering by Id gives each page a fixed position, so consecutive page numbers return rows
        // that follow on from each other. The type, status and content-type filters are bound as
        // parameters.
        return connection
	          .Query<UrlResource>(
		          sql: $@"
                SELECT Url, UrlHash, Title, IndexableStatus, CrawlSource
                FROM UrlResource
                WHERE UrlType = @UrlType
                AND CrawlStatus = @CrawlStatus
                AND ContentType = @ContentType
                ORDER BY Id
                LIMIT {_pageSize}
                OFFSET {offset}",
		          param: new
		          {
			          UrlType = UrlType.Internal,
			          ContentType = ContentType.HTML,
			          CrawlStatus = CrawlStatus.Success,
		          },
		          transaction: transaction
	          )
	          .AsList();
    }
}
