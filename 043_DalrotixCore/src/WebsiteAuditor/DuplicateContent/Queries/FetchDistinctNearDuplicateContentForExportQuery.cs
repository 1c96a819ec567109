/*
 * Reads one page of near-duplicate URL pairs for export, keeping one row per content hash and
 * turning both URL ids into URL text through UrlResource.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public sealed class FetchDistinctNearDuplicateContentForExportQuery :
    IDatabaseQuery<List<NearDuplicateContentExportItem>>
{
    private readonly int _pageNumber;
    private readonly int _pageSize;

    public FetchDistinctNearDuplicateContentForExportQuery(
        long websiteAuditCrawlId,
        int pageNumber,
        int pageSize)
    {
        _pageNumber = pageNumber;
        _pageSize = pageSize;
    }

    public List<NearDuplicateContentExportItem> Execute(
        IDbConnection connection,
        IDbTransaction transaction)
    {
        // Pages are counted from 1: page 3 with size 50 gives offset 100, and page 1 gives offset
        // 0.
        int offset = (_pageNumber-1) * _pageSize;

        // Grouping by Hash collapses all pairs sharing a hash into one row; only the Url and
        // DuplicateUrl aliases match properties of the export item.
        string sql = $@"SELECT MIN(ndc.UrlId), ur1.Url as Url, ur2.Url as DuplicateUrl
                FROM NearDuplicateContent ndc
                JOIN UrlResource ur1 ON ur1.Id = ndc.UrlId
                JOIN UrlResource ur2 ON ur2.Id = ndc.DuplicateUrlId
                GROUP BY ndc.Hash
                ORDER BY ndc.UrlId
                LIMIT {_pageSize}
                OFFSET {offset}";

        return connection
           .Query<NearDuplicateContentExportItem>(sql, null, transaction)
           .AsList();
    }
}
