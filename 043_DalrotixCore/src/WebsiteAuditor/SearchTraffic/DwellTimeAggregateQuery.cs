/*
 * Counts UrlResource rows that pass fixed type filters and have Users above zero, sorting them
 * into four average-time-on-page buckets, optionally narrowed to one template and one segment. The
 * SQL is built by appending filters to a base subquery, closing it, then grouping. The result
 * always holds the four buckets in the same order.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.SearchTraffic;

public class DwellTimeAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public DwellTimeAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    /// <summary>
    /// Leaves both fields at 0, which skips the template and segment filters and so counts across
    /// all matching rows.
    /// </summary>
    public DwellTimeAggregateQuery()
    {
    }
    
    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // CASE takes the first matching WHEN, so 30 lands in 16 to 30 and 60 in 31 to 60. Null and
        // 0 fall in the first bucket, and 75 in 60+. DisplayOrder repeats the same tests, so
        // grouping by it yields one row per Name.
        var sql = @"SELECT Name, COUNT(*) as 'Count'
                        FROM (
                            SELECT
                            CASE
                                WHEN AvgTimeOnPage = 0 OR AvgTimeOnPage IS NULL OR AvgTimeOnPage <= 15 THEN '0 to 15 Seconds'
                                WHEN AvgTimeOnPage BETWEEN 15.0001 AND 30 THEN '16 to 30 Seconds'
                                WHEN AvgTimeOnPage BETWEEN 30 AND 60 THEN '31 to 60 Seconds'
                                ELSE '60+ Seconds' END as Name,
                            CASE
                                WHEN AvgTimeOnPage = 0 OR AvgTimeOnPage IS NULL OR AvgTimeOnPage <= 15 THEN 0
                                WHEN AvgTimeOnPage BETWEEN 15.0001 AND 30 THEN 1
                                WHEN AvgTimeOnPage BETWEEN 30 AND 60 THEN 2
                                ELSE 3 END as DisplayOrder
                        FROM UrlResource
                        WHERE UrlType = 0 AND ContentType = 1 AND Users > 0";

        // Zero means no template filter, so template number 0 itself can't be selected.
        if (_templateNumber != 0)
        {
            sql += " AND TemplateNumber = @TemplateNumber ";
        }
        
        var segmentIdTerm = string.Empty;
        if (_segmentId != 0)
        {
            // For segment 7 the pattern is %,7,%, which matches Segments such as ,3,7,9, but not a
            // value of 7 without a comma on both sides.
            segmentIdTerm = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }
        
        sql += ") u GROUP BY u.DisplayOrder";

        var results = connection.Query<PropertyCountItem>(sql, new
        {
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdTerm,
        }, transaction).AsList();

        // Buckets with no rows are absent from results, so each missing one is replaced by a new
        // item carrying only its Name, giving four items in display order.
        return new List<PropertyCountItem>
        {
            results.Any(s => string.Equals(s.Name, "0 to 15 Seconds", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "0 to 15 Seconds", StringComparison.Ordinal)) : new PropertyCountItem { Name = "0 to 15 Seconds" },
            results.Any(s => string.Equals(s.Name, "16 to 30 Seconds", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "16 to 30 Seconds", StringComparison.Ordinal)) : new PropertyCountItem { Name = "16 to 30 Seconds" },
            results.Any(s => string.Equals(s.Name, "31 to 60 Seconds", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "31 to 60 Seconds", StringComparison.Ordinal)) : new PropertyCountItem { Name = "31 to 60 Seconds" },
            results.Any(s => string.Equals(s.Name, "60+ Seconds", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "60+ Seconds", StringComparison.Ordinal)) : new PropertyCountItem { Name = "60+ Seconds" },
        };

    }
}
