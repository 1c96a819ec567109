/*
 * Counts crawled HTML URLs in four canonicalized indexable statuses by crawl depth and returns
 * them as one chart series named Canonicalized. Execute builds the SQL and adds the template and
 * segment conditions only when those fields are non-zero. It reads the grouped rows through Dapper
 * and sizes a zero-filled bucket list from the largest depth returned. AddCount then adds each
 * row's URL count to its bucket: depths 10 and above share bucket 10, and URLs with no depth share
 * bucket 11.
 */
using Dalrotix.Core.Reports.Charts;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchCanonicalByDepthQuery : ISavedDatabaseQuery<List<ChartSeries>>
{
    /// <summary>
    /// Zero leaves the template condition out of the SQL, and the parameterless constructor leaves
    /// it at zero.
    /// </summary>
    private readonly int _templateNumber;
    /// <summary>
    /// Zero leaves the segment condition out; any other value becomes a LIKE pattern in Execute.
    /// </summary>
    private readonly int _segmentId;

    public FetchCanonicalByDepthQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public FetchCanonicalByDepthQuery(){}

    public List<ChartSeries> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var indexableStatus = new[]
        {
            IndexableStatus.CanonicalizedNoindex,
            IndexableStatus.CanonicalizedNoindexNofollow,
            IndexableStatus.Canonicalized,
            IndexableStatus.CanonicalizedNofollow,
        };

        // The CASE folds NULL depth to 5000000 and every depth of 10 or more to 10, so the C# side
        // only ever sees 0–9, 10 or 5000000. Dapper expands @IndexableStatus from the array into
        // an IN list.
        var query = @"SELECT IndexableStatus, CASE WHEN Depth IS NULL THEN 5000000 WHEN Depth >= 10 THEN 10 ELSE Depth END as Depth, COUNT(0) as Urls
                                           FROM UrlResource
                                           WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus IN @IndexableStatus
                                           ";

        if (_templateNumber != 0)
        {
            query += " AND TemplateNumber = @TemplateNumber ";
        }

        var segment = string.Empty;
        if (_segmentId != 0)
        {
            // Commas on both sides make the id match only as a whole item of the comma-separated
            // column. For id 7, ",3,7,12," matches but ",17," does not.
            segment = $"%,{_segmentId},%";
            query += " AND Segments LIKE @SegmentId ";
        }

        query += " GROUP BY IndexableStatus, Depth ORDER BY Depth";

        var result = connection.Query<IndexableStatusByDepth>(query,
            new 
            {
                IndexableStatus = indexableStatus,
                TemplateNumber = _templateNumber,
                SegmentId = segment
            },
            transaction:transaction).AsList();

        var list = new List<ChartSeries>();

        // With no rows the caller gets an empty list, not a series of zeros.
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

        // The list needs maxDepth + 1 slots. A NULL-depth row (5000000) needs index 11, so 12
        // slots. A maximum of 10 gives 11 slots, and a maximum of 4 gives 5 slots for depths 0–4.
        if (maxDepth >= 5000000)
        {
            maxDepth = 11;
        }
        else if (maxDepth >= 10)
        {
            maxDepth = 10;
        }

        // Only one key is ever added, so the loop below produces exactly one series.
        var dict = new Dictionary<string, List<int>> {{"Canonicalized", CreateList(maxDepth + 1)}};

        foreach (var item in result)
        {
            AddCount(dict["Canonicalized"], item);          
        }

        foreach (var key in dict.Keys)
        {
            var chartSeries = new ChartSeries();
            chartSeries.Name = key;
            chartSeries.Data = ChartSeries.CreateChartyAxisSeriesDataList(dict[key]);
            chartSeries.Color = "#E03997";
            list.Add(chartSeries);
        }

        return list;
    }

    /// <summary>
    /// Routes the 5000000 marker to slot 11 and depths of 10 or more to slot 10. Smaller depths
    /// index the list directly, which works because the list was sized from the same rows.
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
    /// The argument is a slot count, not a depth: passing 5 returns five zeros.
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
