/*
 * Counts indexable HTML URL rows in five organic visits percentile bands, optionally limited to
 * one template number and one segment. An inner query gives each row a band label and an order
 * number, and the outer query groups by the order number. The C# step then returns the five bands
 * in a fixed order, with a name-only item for any band that has no rows. The band for no traffic
 * is labelled '0'.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Reports.Display;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries;

public class HtmlOrganicVisitsIndexableAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
    /// <summary>
    /// Zero means no filter; the parameterless constructor leaves both fields at zero.
    /// </summary>
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public HtmlOrganicVisitsIndexableAggregateQuery()
    {
    }

    public HtmlOrganicVisitsIndexableAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // For example, percentile 42 falls in 26 to 50 and gets '26% - 50%' with DisplayOrder 3.
        // NULL or 0 gets '0' with order 0. Any value not caught by the first four branches,
        // negatives included, gets '51% - 100%'. Because each order maps to exactly one label,
        // grouping by DisplayOrder still yields one row per label.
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
                        WHERE UrlType = 0 AND ContentType = 1 AND Indexable = 1";

        if (_templateNumber != 0)
        {
            // The leading space keeps the appended condition apart from the fixed WHERE clause.
            sql += "  AND TemplateNumber = @TemplateNumber ";
        }

        var segmentIdParam = string.Empty;
        if (_segmentId != 0)
        {
            // The LIKE pattern wraps the id in commas, so id 3 matches ',3,' inside Segments but
            // not ',13,'.
            segmentIdParam = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        sql += ") u GROUP BY u.DisplayOrder";

        var results = connection.Query<PropertyCountItem>(sql, new
        {
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdParam
        }, transaction: transaction).AsList();

        // Bands are emitted in ascending order whatever the query returns. Matching is ordinal on
        // the exact label text, so these strings must stay identical to those in the CASE.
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
