/*
 * Counts HTML URLs whose IndexableStatus is 1 by crawl depth and returns them as one chart series
 * named Disallowed. Execute builds the SQL and adds template and segment conditions only for
 * non-zero fields. It reads the grouped rows and sizes a zero-filled bucket list from the largest
 * depth seen. AddCount then places each row's URL count into its bucket, with depth 10 and above
 * sharing slot 10 and missing depth using slot 11.
 */
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchDisallowedByDepthQuery : ISavedDatabaseQuery<List<ChartSeries>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public FetchDisallowedByDepthQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public FetchDisallowedByDepthQuery() {}

    public List<ChartSeries> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // The WHERE clause has no CrawlStatus condition, so URLs of any crawl status are counted.
        // The CASE limits depth values to 0–9, 10, or 5000000 for NULL.
        var query = @"SELECT IndexableStatus, CASE WHEN Depth IS NULL THEN 5000000 WHEN Depth >= 10 THEN 10 ELSE Depth END as Depth, COUNT(0) as Urls
                                           FROM UrlResource
                                           WHERE UrlType = 0 AND ContentType = 1 AND IndexableStatus = 1
                                           ";

        if (_templateNumber != 0)
        {
            query += " AND TemplateNumber = @TemplateNumber ";
        }

        var segment = string.Empty;
        if (_segmentId != 0)
        {
            // For id 4 the pattern is "%,4,%", which matches ",1,4," but not ",14,".
            segment = $"%,{_segmentId},%";
            query += " AND Segments LIKE @SegmentId ";
        }

        query += " GROUP BY IndexableStatus, Depth ORDER BY Depth";

        // Fetch "Blocked" status only
        var result = connection.Query<IndexableStatusByDepth>(query,
            new 
            {
                TemplateNumber = _templateNumber,
                SegmentId = segment
            },
            transaction:transaction).AsList();

        var list = new List<ChartSeries>();

        // No matching URLs yields an empty list instead of an all-zero series.
        if (result.Count == 0)
        {
            return list;
        }

        var maxDepth = 0;

        foreach (var item in result)
        {
            if (item.Depth > maxDepth) 
            { 
                maxDepth = item.Depth;
            }
        }

        // Slot count is maxDepth + 1. If any URL lacks a depth, 12 slots cover index 11. A maximum
        // of 10 gives 11 slots, and a maximum of 2 gives 3.
        if (maxDepth >= 5000000)
        {
            maxDepth = 11;
        }
        else if (maxDepth >= 10)
        {
            maxDepth = 10;
        }

        var dict = new Dictionary<string, List<int>> {{"Disallowed", CreateList(maxDepth + 1)}};

        foreach (var item in result)
        {
            AddCount(dict["Disallowed"], item);          
        }

        foreach (var key in dict.Keys)
        {
            var chartSeries = new ChartSeries();
            chartSeries.Name = key;
            chartSeries.Data = ChartSeries.CreateChartyAxisSeriesDataList(dict[key]);
            chartSeries.Color = "#2185D0"; // blue
            list.Add(chartSeries);
        }

        return list;
    }

    /// <summary>
    /// Depth 5000000 goes to slot 11 and depth 10 or more to slot 10. Other depths are used as the
    /// index, which stays in range because the list was sized from these rows.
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
    /// Returns `depth` zeros; callers pass the slot count, which is maxDepth + 1.
    /// </summary>
    private static List<int> CreateList(int depth)
    {
        var list = new List<int>();

        for (var i = 0; i < depth; i++)    
        {
            list.Add(0);
        }

        return list;
    }
    
    private class IndexableStatusByDepth
    {
        public IndexableStatus IndexableStatus { get; set; }
        public int Depth { get; set; }
        public int Urls { get; set; }
    }
}
