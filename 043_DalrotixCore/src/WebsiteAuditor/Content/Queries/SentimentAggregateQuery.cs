/*
 * Builds a pie chart series from URL rows grouped by stored Sentiment. Only rows with a positive
 * word count and a non-null sentiment are included, optionally narrowed by template number and
 * segment id, and zero means no filter. Each sentiment becomes one slice, labelled by its enum
 * name through SplitCamelCase and sized by its row count. Slices are added in descending order of
 * the stored value.
 */
using System.Data;
using Dapper;
using Dalrotix.Analysers.Html;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries;

public class SentimentAggregateQuery : ISavedDatabaseQuery<PieChartSeries>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public SentimentAggregateQuery()
    {
    }

    public SentimentAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public PieChartSeries Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Requiring WordCount > 0 and a non-null Sentiment leaves pages without text or without a
        // score out of the chart.
        var sql = @"SELECT Sentiment, COUNT(0) as Urls
                        FROM UrlResource
                        WHERE UrlType = 0 AND WordCount > 0 AND Sentiment IS NOT NULL ";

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

        sql += " GROUP BY Sentiment ORDER BY Sentiment DESC";

        var results = connection.Query<SentimentItem>(sql, new
        {
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdParam
        }, transaction: transaction).AsList();


        var result = new PieChartSeries();

        // An empty result yields an empty series object, never null.
        if (results.Count == 0)
        {
            return result;
        }

        foreach (var row in results)
        {
            // One slice per grouped row: the label comes from the Sentiment enum name and the
            // value is the count of rows.
            result.AddData(row.Sentiment.ToString().SplitCamelCase(), row.Urls);
        }

        return result;
    }

    /// <summary>
    /// Dapper converts the stored Sentiment column to the enum and reads the count from the Urls
    /// alias.
    /// </summary>
    private class SentimentItem
    {
        public Sentiment Sentiment { get; set; }

        public int Urls { get; set; }
    }
}
