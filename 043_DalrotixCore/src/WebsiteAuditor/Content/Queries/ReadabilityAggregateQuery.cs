/*
 * Builds a pie chart series of URL rows grouped by stored FleschKincaidReadingEase value. Only
 * rows with a positive word count and a non-null value are counted, optionally limited to one
 * template number and one segment. Each distinct value becomes one slice, labelled with its enum
 * name passed through SplitCamelCase and sized by its row count. If no rows match, an empty series
 * comes back.
 */
using System.Data;
using Dapper;
using Dalrotix.Analysers.Html;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries;

public class ReadabilityAggregateQuery : ISavedDatabaseQuery<PieChartSeries>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public ReadabilityAggregateQuery()
    {
    }

    public ReadabilityAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public PieChartSeries Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // WordCount > 0 and the IS NOT NULL check keep pages without text or without a score out
        // of every slice.
        var sql = @"SELECT FleschKincaidReadingEase, COUNT(0) as Urls
                        FROM UrlResource
                        WHERE UrlType = 0 AND WordCount > 0 AND FleschKincaidReadingEase IS NOT NULL ";

        if (_templateNumber != 0)
        {
            sql += "  AND TemplateNumber = @TemplateNumber ";
        }

        var segmentIdParam = string.Empty;
        if (_segmentId != 0)
        {
            segmentIdParam = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        // Slices are added in descending order of the stored value, so the chart's slice order
        // follows that order.
        sql += " GROUP BY FleschKincaidReadingEase ORDER BY FleschKincaidReadingEase DESC";

        var results = connection.Query<FleschKincaidReadingEaseItem>(sql, new
        {
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdParam
        }, transaction: transaction).AsList();


        var result = new PieChartSeries();

        // When no rows match, this returns a series with no data rather than null.
        if (results.Count == 0)
        {
            return result;
        }

        foreach (var row in results)
        {
            // Each enum value's name is passed through SplitCamelCase to become the slice label,
            // and Urls becomes the slice size.
            result.AddData(row.FleschKincaidReadingEase.ToString().SplitCamelCase(), row.Urls);
        }

        return result;
    }

    /// <summary>
    /// Dapper maps the stored column onto the enum by its underlying value, and maps the Urls alias
    /// onto the count.
    /// </summary>
    private class FleschKincaidReadingEaseItem
    {
        public FleschKincaidReadingEase FleschKincaidReadingEase { get; set; }

        public int Urls { get; set; }
    }
}
