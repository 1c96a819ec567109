/*
 * Buckets HTML URL rows by organic visits percentile into five fixed bands and counts the rows in
 * each band. The counts can be narrowed to one template number and to one segment. An inner query
 * labels each row, the outer query groups by display order, and the C# step then rebuilds the five
 * bands in display order. A band that has no rows is filled with a placeholder item.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Reports.Display;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries;

public class HtmlOrganicVisitsAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    /// <summary>
    /// A zero in either field, which is also what the parameterless constructor leaves, drops the
    /// matching filter from the SQL.
    /// </summary>
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public HtmlOrganicVisitsAggregateQuery()
    {
    }

    public HtmlOrganicVisitsAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Label and DisplayOrder come from the same ranges, so grouping by DisplayOrder gives one
        // row per label. For example, percentile 17 falls in 11 to 25 and gets '11% - 25%' with
        // order 2. NULL or 0 gets 'No Traffic', and any other value outside 1 to 50 falls into
        // '51% - 100%'.
        var sql = @"SELECT Name, COUNT(*) as 'Count'
                        FROM (
                            SELECT
                            CASE
                                WHEN OrganicVisitsPercentile = 0 OR OrganicVisitsPercentile IS NULL THEN 'No Traffic'
                                WHEN OrganicVisitsPercentile BETWEEN 1 AND 10 THEN '1% - 10%'
                                WHEN OrganicVisitsPercentile BETWEEN 11 AND 25 THEN '11% - 25%'
                                WHEN OrganicVisitsPercentile BETWEEN 26 AND 50 THEN '26% - 50%'
                                ELSE '51% - 100%' END as Name,
                            CASE
                                WHEN OrganicVisitsPercentile = 0 OR OrganicVisitsPercentile IS NULL THEN 0
                                WHEN OrganicVisitsPercentile BETWEEN 1 AND 10 THEN 1
                                WHEN OrganicVisitsPercentile BETWEEN 11 AND 25 THEN 2
                                WHEN OrganicVisitsPercentile BETWEEN 26 AND 50 THEN 3
                                ELSE 4 END as DisplayOrder
                        FROM UrlResource
                        WHERE UrlType = 0 AND ContentType = 1";

        if (_templateNumber != 0)
        {
            // The leading space keeps this clause apart from the WHERE text before it.
            sql += "  AND TemplateNumber = @TemplateNumber ";
        }

        var segmentIdParam = string.Empty;
        if (_segmentId != 0)
        {
            // Segment id 7 becomes '%,7,%', which matches only Segments text where 7 has a comma
            // on each side. So 17 and 70 do not match.
            segmentIdParam = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        sql += ") u GROUP BY u.DisplayOrder";

        var results = connection.Query<PropertyCountItem>(sql, new
        {
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdParam
        }, transaction: transaction).AsList();

        // The output order is set here, not by the query. A band missing from the results appears
        // as a new item carrying only its name.
        var finalResult = new List<PropertyCountItem>
        {
            results.Any(s => string.Equals(s.Name, "No Traffic", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "No Traffic", StringComparison.Ordinal)) : new PropertyCountItem { Name = "No Traffic" },
            results.Any(s => string.Equals(s.Name, "1% - 10%", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "1% - 10%", StringComparison.Ordinal)) : new PropertyCountItem { Name = "1% - 10%" },
            results.Any(s => string.Equals(s.Name, "11% - 25%", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "11% - 25%", StringComparison.Ordinal)) : new PropertyCountItem { Name = "11% - 25%" },
            results.Any(s => string.Equals(s.Name, "26% - 50%", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "26% - 50%", StringComparison.Ordinal)) : new PropertyCountItem { Name = "26% - 50%" },
            results.Any(s => string.Equals(s.Name, "51% - 100%", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "51% - 100%", StringComparison.Ordinal)) : new PropertyCountItem { Name = "51% - 100%" }
        };
        return finalResult;
    }
}
