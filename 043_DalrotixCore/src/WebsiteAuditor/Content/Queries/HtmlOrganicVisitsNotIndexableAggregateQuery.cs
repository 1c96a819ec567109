/*
 * Counts HTML URL rows with Indexable = 0 in five organic visits percentile bands, optionally
 * limited to one template number and one segment. The SQL labels each row by percentile range and
 * groups by a parallel order number. The C# step lists the five bands in a fixed sequence, putting
 * in a name-only item wherever the query returned no row. Rows with a NULL or zero percentile are
 * counted under the label '0'.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Reports.Display;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries;

public class HtmlOrganicVisitsNotIndexableAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    /// <summary>
    /// When either value is zero, whether passed in or left by the parameterless constructor, its
    /// WHERE condition is not added.
    /// </summary>
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public HtmlOrganicVisitsNotIndexableAggregateQuery()
    {
    }

    public HtmlOrganicVisitsNotIndexableAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Example: percentile 5 gets '1% - 10%' with order 1, and percentile 80 reaches ELSE,
        // giving '51% - 100%' with order 4. NULL or 0 gives '0' with order 0. The label and order
        // follow the same ranges, so grouping on the order produces one row per label.
        var sql = @"SELECT Name, COUNT(*) as 'Count'
                        FROM (
                            SELECT
                            CASE
                                WHEN OrganicVisitsPercentile = 0 OR OrganicVisitsPercentile IS NULL THEN '0'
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
                        WHERE UrlType = 0 AND ContentType = 1 AND Indexable = 0";

        if (_templateNumber != 0)
        {
            // The leading space separates this condition from the preceding text.
            sql += "  AND TemplateNumber = @TemplateNumber ";
        }

        var segmentIdParam = string.Empty;
        if (_segmentId != 0)
        {
            // Segment id 12 becomes '%,12,%', matching only where 12 sits between commas in
            // Segments, so 112 or 120 are not matched.
            segmentIdParam = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        sql += ") u GROUP BY u.DisplayOrder";

        var results = connection.Query<PropertyCountItem>(sql, new
        {
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdParam
        }, transaction: transaction).AsList();

        // Lookups compare ordinally against the exact CASE labels. Any band absent from the
        // results is replaced by a new item that has only its name, so five entries come back in
        // fixed order.
        var finalResult = new List<PropertyCountItem>
        {
            results.Any(s => string.Equals(s.Name, "0", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "0", StringComparison.Ordinal)) : new PropertyCountItem { Name = "0" },
            results.Any(s => string.Equals(s.Name, "1% - 10%", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "1% - 10%", StringComparison.Ordinal)) : new PropertyCountItem { Name = "1% - 10%" },
            results.Any(s => string.Equals(s.Name, "11% - 25%", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "11% - 25%", StringComparison.Ordinal)) : new PropertyCountItem { Name = "11% - 25%" },
            results.Any(s => string.Equals(s.Name, "26% - 50%", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "26% - 50%", StringComparison.Ordinal)) : new PropertyCountItem { Name = "26% - 50%" },
            results.Any(s => string.Equals(s.Name, "51% - 100%", StringComparison.Ordinal)) ? results.First(s => string.Equals(s.Name, "51% - 100%", StringComparison.Ordinal)) : new PropertyCountItem { Name = "51% - 100%" }
        };
        return finalResult;
    }
}
