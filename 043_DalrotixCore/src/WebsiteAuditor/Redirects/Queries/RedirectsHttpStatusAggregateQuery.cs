using System.Data;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Redirects.Queries;

/// <summary>
/// Counts redirected URLs of UrlType 0, 1 or 5 for each HTTP status, with optional template and
/// segment filters. The grouped rows are returned as read, with the status in Name and the count in
/// Count, so statuses that have no rows are absent and nothing is reordered.
/// </summary>
public class RedirectsHttpStatusAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    readonly int _templateNumber;
    readonly int _segmentId;

    public RedirectsHttpStatusAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public RedirectsHttpStatusAggregateQuery()
    {
    }

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = @"SELECT HttpStatus as Name, COUNT(0) as Count
                        FROM UrlResource
                        WHERE UrlType IN (0,1,5) AND CrawlStatus = @CrawlStatus";

        // A template number of 0 means no template filter; the base SQL has no trailing space, so
        // each added clause begins with one.
        if (_templateNumber != 0)
        {
            sql += " AND TemplateNumber = @TemplateNumber ";
        }

        string segmentIdBind = string.Empty;

        if (_segmentId != 0)
        {
            // The pattern matches only when the segment id sits between commas in Segments, so 7
            // does not match ",17,".
            segmentIdBind = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        // Each distinct status gives one item.
        sql += " GROUP BY HttpStatus";

        var query = connection.Query<PropertyCountItem>(sql, new
        {
            CrawlStatus = CrawlStatus.Redirect,
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdBind
        }, transaction);

        return query.AsList();
    }
}
