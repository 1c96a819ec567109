/*
 * Builds two chart series, 'Indexable' and 'Not Indexable', that hold URL counts per crawl depth.
 * In SQL, depths of 10 or more are grouped as 10 and a missing depth becomes the marker 5000000.
 * The code then sizes one zero-filled list per series from the largest depth seen and adds each
 * group's count at its depth index, using index 11 for the missing-depth marker. Each list is
 * turned into chart data by ChartSeries.CreateChartyAxisSeriesDataList and given a fixed colour.
 */
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchIndexationStatusByDepthQuery : ISavedDatabaseQuery<List<ChartSeries>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public FetchIndexationStatusByDepthQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public FetchIndexationStatusByDepthQuery()
    {
    }

    public List<ChartSeries> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Name is always either 'Indexable' or 'Not Indexable', so the dictionary lookup below
        // always finds its key. The value 5000000 marks rows whose Depth is NULL.
        var sql = @"SELECT CASE WHEN Indexable = 1 THEN 'Indexable' ELSE 'Not Indexable' END as Name, CASE WHEN Depth IS NULL THEN 5000000 WHEN Depth >= 10 THEN 10 ELSE Depth END as Depth, COUNT(0) as Urls
                                           FROM UrlResource
                                           WHERE UrlType = 0 AND (ContentType = 1 OR IndexableStatus = 1) ";

        if (_templateNumber != default)
        {
            sql += $" AND TemplateNumber = @TemplateNumber ";
        }

        var segment = string.Empty;

        if (_segmentId != default)
        {
            segment = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        sql += " GROUP BY Name, Depth ORDER BY Depth";

        var param = new { TemplateNumber = _templateNumber, SegmentId = segment };

        var results = connection.Query<IndexableStatusByDepth>(sql, param, transaction).AsList();

        var finalResults = new List<ChartSeries>();

        // With no rows, no series is produced at all, rather than two empty series.
        if (results.Count == 0)
        {
            return finalResults;
        }

        var maxDepth = 0;

        foreach (var result in results)
        {
            if (result.Depth > maxDepth)
            {
                maxDepth = result.Depth;
            }
        }

        // maxDepth is turned into the highest index the lists need. If any row has the NULL
        // marker, index 11 must exist, giving a length of 12. Otherwise the cap is 10, giving a
        // length of 11. If the largest depth is 4, the lists have length 5, indices 0 to 4.
        if (maxDepth >= 5000000)
        {
            maxDepth = 11;
        }
        else if (maxDepth >= 10)
        {
            maxDepth = 10;
        }

        var aggregated = new Dictionary<string, List<int>>(StringComparer.Ordinal)
        {
            { "Indexable", CreateList(maxDepth + 1) },
            { "Not Indexable", CreateList(maxDepth + 1) },
        };

        foreach (var result in results)
        {
            // Rows for both names go into lists of the same length, so one series can be shorter
            // than the deepest depth only if no row reached it.
            AddCount(aggregated[result.Name], result);
        }

        foreach (var key in aggregated.Keys)
        {
            var chartSeries = new ChartSeries();
            chartSeries.Name = key;
            chartSeries.Data = ChartSeries.CreateChartyAxisSeriesDataList(aggregated[key]);
            
            // Green is used for Indexable and red for Not Indexable. A series for any other key
            // would keep the default Color.
            switch (key)
            {
                case "Indexable":
                    chartSeries.Color = "#21BA45";
                    break;
                case "Not Indexable":
                    chartSeries.Color = "#DB2828";
                    break;
            }

            finalResults.Add(chartSeries);
        }

        return finalResults;
    }

    /// <summary>
    /// Adds a row's count at its depth slot. The marker 5000000 goes to slot 11, capped depths go
    /// to slot 10, and any other depth goes to its own index. This works only because the list was
    /// sized from the same maximum, so slot 11 exists whenever a marker row exists.
    /// </summary>
    private static void AddCount(List<int> statusItem, IndexableStatusByDepth item)
    {
        var depth = item.Depth;

        if (depth >= 5000000)
        {
            statusItem[11] += item.Urls;
            return;
        }

        if (depth >= 10)
        {
            statusItem[10] += item.Urls;
            return;
        }

        statusItem[item.Depth] += item.Urls;
    }

    /// <summary>
    /// The argument is a list length, not a depth index. Passing 5 returns [0, 0, 0, 0, 0].
    /// </summary>
    private static List<int> CreateList(int depth)
    {
        var whatever = new List<int>();
        for (var i = 0; i < depth; i++)
        {
            whatever.Add(0);
        }

        return whatever;
    }

    /// <summary>
    /// Receives one SQL group: the indexability label, the capped or marker depth, and the URL
    /// count for that pair.
    /// </summary>
    private class IndexableStatusByDepth
    {
        public string Name { get; set; }
        public int Depth { get; set; }
        public int Urls { get; set; }
    }
}
