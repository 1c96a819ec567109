/*
 * Lists, for URL rows of the internal UrlType that have positive organic visits, one row per
 * organic visits percentile. Each row carries an OrganicVisits value and the number of rows in
 * that percentile. A template number and a segment id can narrow the rows, and a zero for either
 * leaves that filter out. Results come back in ascending percentile order.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries;

public class OrganicVisitsPercentileQuery : ISavedDatabaseQuery<List<OrganicVisitsPercentileQuery.OrganicVisitsPercentileItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public OrganicVisitsPercentileQuery()
    {
    }

    public OrganicVisitsPercentileQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public List<OrganicVisitsPercentileItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Rows with zero or negative OrganicVisits are excluded, so the results never include
        // them.
        var sql = @"SELECT OrganicVisitsPercentile as Percentile, OrganicVisits as OrganicVisits, COUNT(0) as Urls
                        FROM UrlResource
                        WHERE UrlType = @UrlType AND OrganicVisits > 0 ";

        if (_templateNumber != 0)
        {
            sql += "  AND TemplateNumber = @TemplateNumber ";
        }

        var segmentIdParam = string.Empty;
        if (_segmentId != 0)
        {
            // Id 4 turns into '%,4,%', which matches ',4,' inside Segments but not ',14,'.
            segmentIdParam = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        // Grouping by percentile gives at most one output row per distinct stored percentile.
        sql += " GROUP BY OrganicVisitsPercentile ORDER BY OrganicVisitsPercentile";

        return connection.Query<OrganicVisitsPercentileItem>(sql, new
        {
            UrlType = UrlType.Internal,
            CrawlStatus = CrawlStatus.Success,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdParam
        }, transaction: transaction).AsList();
    }

    /// <summary>
    /// Dapper fills these properties by the column aliases Percentile, OrganicVisits and Urls.
    /// Renaming an alias or a property breaks the mapping.
    /// </summary>
    public class OrganicVisitsPercentileItem
    {
        public int Percentile { get; set; }

        public long OrganicVisits { get; set; }

        public int Urls { get; set; }
    }
}
