/*
 * Counts redirected URLs by crawl depth for the Internal, External and Resource groups, with
 * optional template and segment filters, and returns one list of counts per group. The SQL puts
 * depth 10 and deeper into bucket 10, marks a missing depth with the sentinel 5000000, and maps
 * UrlType to a group label. The C# code then sizes every group's list from the largest bucket it
 * sees and adds each row's count into a slot: slot 10 for depth 10 and deeper, and slot 11 for a
 * missing depth.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Redirects.Queries;

public class RedirectByDepthAggregateQuery : ISavedDatabaseQuery<List<RedirectByDepthAggregateQuery.RedirectDepthItem>>
{
    readonly int _templateNumber;
    readonly int _segmentId;

    public RedirectByDepthAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    /// <summary>
    /// Leaves both filters at 0, so Execute adds neither a template nor a segment condition.
    /// </summary>
    public RedirectByDepthAggregateQuery()
    {
    }

    public List<RedirectDepthItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = @"SELECT
                        CASE WHEN Depth IS NULL THEN 5000000
                        WHEN Depth >= 10 THEN 10
                        ELSE Depth END as CrawlDepth,
                        CASE WHEN UrlType = 2 THEN 'External'
                        WHEN UrlType = 3 THEN  'Resource'
                        WHEN UrlType = 4 THEN  'Resource'
                        ELSE 'Internal' END as UrlType,
                        COUNT(0) as Urls
                        FROM UrlResource
                        WHERE CrawlStatus = @CrawlStatus
                        ";

        // A template number of 0 means no template filter; @TemplateNumber is still bound and is
        // simply not used.
        if (_templateNumber != 0)
        {
            sql += " AND TemplateNumber = @TemplateNumber ";
        }

        string segmentIdBind = string.Empty;
        if (_segmentId != 0)
        {
            // The pattern matches only when the id sits between commas in Segments, so segment 7
            // matches ",3,7," but not ",17,".
            segmentIdBind = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        // Grouping is on the raw Depth and UrlType, so several rows can share one bucket, such as
        // depths 12 and 15 both in bucket 10, or types 3 and 4 both labelled Resource; the loop
        // below adds them together.
        sql += " GROUP BY Depth, UrlType";

        var res = connection.Query<RedirectDepth>(sql, new
        {
            CrawlStatus = CrawlStatus.Redirect,
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdBind
        }, transaction).AsList();

        var retVal = new List<RedirectDepthItem>();
        if (res.Count == 0)
        {
            return retVal;
        }

        // Finds the largest bucket among the rows; for example, depths 2 and 4 give 4, and every
        // list then gets 5 slots.
        var maxDepth = 0;
        foreach (var item in res.Where(item => item.CrawlDepth > maxDepth))
        {
            maxDepth = item.CrawlDepth;
        }

        // The sentinel becomes 11, which gives 12 slots so slot 11 exists, and bucket 10 gives 11
        // slots.
        if (maxDepth >= 5000000)
            maxDepth = 11;
        else if (maxDepth >= 10)
            maxDepth = 10;

        var list = new Dictionary<string, List<int>>(StringComparer.Ordinal)
        {
            { "Internal", CreateList(maxDepth+1) },
            { "External", CreateList(maxDepth+1) },
            { "Resource", CreateList(maxDepth+1) },
        };

        foreach (var source in res)
        {
            var urlType = source.UrlType;
            // Labels come only from the SQL CASE, so every row matches one of the three keys.
            if (list.ContainsKey(urlType))
            {
                if (source.CrawlDepth >= 5000000)
                    list[urlType][11] += source.Urls;
                else if (source.CrawlDepth >= 10)
                    list[urlType][10] += source.Urls;
                else
                    list[urlType][source.CrawlDepth] += source.Urls;
            }
        }

        // Every group gets an item, even when all of its counts are zero.
        foreach (var item in list.Keys)
        {
            var depthItem = new RedirectDepthItem();
            depthItem.UrlType = item;
            depthItem.Urls = list[item];

            retVal.Add(depthItem);
        }

        return retVal;
    }

    /// <summary>
    /// Builds a list of the given length filled with zeros; a length of zero or less gives an empty
    /// list.
    /// </summary>
    static List<int> CreateList(int depth)
    {
        var retVal = new List<int>();
        for (var i = 0; i < depth; i++)
        {
            retVal.Add(0);
        }

        return retVal;
    }

    public class RedirectDepthItem
    {
        public string UrlType { get; set; }
        public List<int> Urls { get; set; }
    }

    /// <summary>
    /// Holds one raw SQL row (depth bucket, group label and count) before it is spread into the
    /// per-group lists.
    /// </summary>
    public class RedirectDepth
    {
        public int CrawlDepth { get; set; }
        public string UrlType { get; set; }
        public int Urls { get; set; }
    }
}
