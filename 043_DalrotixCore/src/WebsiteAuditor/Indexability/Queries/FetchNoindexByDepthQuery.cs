/*
 * Builds a single 'Noindex' chart series of URL counts per crawl depth, covering UrlResource rows
 * whose IndexableStatus is one of four noindex variants. In SQL, depths of 10 or more are grouped
 * as 10 and a NULL depth becomes the marker 5000000. The code then sizes one zero-filled list from
 * the largest depth seen and adds every group's count at its depth slot, using slot 11 for the
 * marker. All four statuses are merged into the one series.
 */
using Dapper;
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchNoindexByDepthQuery : ISavedDatabaseQuery<List<ChartSeries>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public FetchNoindexByDepthQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public FetchNoindexByDepthQuery()
    {
    }

    public List<ChartSeries> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Dapper expands this array into the parenthesised list for IN @IndexableStatus, with one
        // parameter per element.
        IndexableStatus[] statuses =
        {
            IndexableStatus.CanonicalizedNoindex,
            IndexableStatus.CanonicalizedNoindexNofollow,
            IndexableStatus.Noindex,
            IndexableStatus.NoindexNofollow
        };

        // The value 5000000 marks a NULL depth. Depths of 10 or more are grouped as 10, so the
        // largest real index is 10.
        var sql = @"SELECT IndexableStatus, CASE WHEN Depth IS NULL THEN 5000000 WHEN Depth >= 10 THEN 10 ELSE Depth END as Depth, COUNT(0) as Urls
                                           FROM UrlResource
                                           WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus IN @IndexableStatus
                                           ";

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

        // Because rows are grouped by status as well as depth, several rows can share a depth.
        // They are summed into the same slot below.
        sql += " GROUP BY IndexableStatus, Depth ORDER BY Depth";

        var param = new { IndexableStatus = statuses, TemplateNumber = _templateNumber, SegmentId = segment };

        var results = connection.Query<IndexableStatusByDepth>(sql, param, transaction).AsList();

        var finalResults = new List<ChartSeries>();

        // With no matching rows, an empty list is returned and no series is built.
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

        // If any row has the marker, the list needs index 11 and so has length 12. If the largest
        // depth is 3, the list has length 4, indices 0 to 3.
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
            { "Noindex", CreateList(maxDepth + 1) },
        };

        foreach (var result in results)
        {
            // Every row goes to the one key whatever its status. For example, 2 Noindex URLs and 3
            // NoindexNofollow URLs at depth 1 give slot 1 a total of 5.
            AddCount(aggregated["Noindex"], result);
        }

        foreach (var key in aggregated.Keys)
        {
            var chartSeries = new ChartSeries();
            chartSeries.Name = key;
            chartSeries.Data = ChartSeries.CreateChartyAxisSeriesDataList(aggregated[key]);
            // The series always gets the same red, since there is only one key.
            chartSeries.Color = "#DB2828";
            finalResults.Add(chartSeries);
        }

        return finalResults;
    }

    /// <summary>
    /// Sends the marker 5000000 to slot 11, capped depths to slot 10, and other depths to their own
    /// index. This relies on the list being sized from the same maximum depth.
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
    /// The argument is a length. For example, CreateList(12) returns twelve zeros, indices 0 to 11.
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
    /// Receives one SQL group: the status, the capped or marker depth, and the URL count.
    /// </summary>
    private class IndexableStatusByDepth
    {
        public IndexableStatus IndexableStatus { get; set; }
        public int Depth { get; set; }
        public int Urls { get; set; }
    }
}
