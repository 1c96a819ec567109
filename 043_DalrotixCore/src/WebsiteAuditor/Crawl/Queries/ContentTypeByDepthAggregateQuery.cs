/*
 * Counts crawled URLs by depth and content type, and returns one depth-indexed count series per
 * content type. Execute builds a grouped SQL count over UrlResource, filtered by the URL scope
 * given at construction. Dapper maps the rows into ContentTypeDepth. Each content type with a
 * nonzero count then gets a zero-filled list from CreateList, sized to the deepest depth found,
 * with each slot set to the count at that depth.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries;

public sealed class ContentTypeByDepthAggregateQuery(long websiteAuditCrawlId, ReportUrlScope reportUrlScope = ReportUrlScope.All) : IDatabaseQuery<List<ContentTypeByDepthAggregateQuery.ContentTypeDepthItem>>
{
    private readonly long _websiteAuditCrawlId = websiteAuditCrawlId;
    private readonly ReportUrlScope _reportUrlScope = reportUrlScope;

    public List<ContentTypeDepthItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = "SELECT Depth, ContentType, COUNT(0) as Urls FROM UrlResource";
        // Each scoped branch ends in " AND " and the default branch ends in " WHERE ", so the
        // ContentType condition appended next always completes a valid clause; All adds no UrlType
        // filter.
        switch (_reportUrlScope)
        {
            case ReportUrlScope.Internal:
                sql += " WHERE UrlType = 0 AND ";
                break;
            case ReportUrlScope.External:
                sql += " WHERE UrlType = 2 AND ";
                break;
            case ReportUrlScope.Resource:
                sql += " WHERE UrlType IN (3,4) AND ";
                break;
            default:
                sql += " WHERE ";
                break;
        }

        // ContentType > 0 excludes rows whose content type is zero, so they never reach any
        // series.
        sql += "ContentType > 0 GROUP BY Depth, ContentType ORDER BY Depth";

        var results = connection.Query<ContentTypeDepth>(sql, new { _websiteAuditCrawlId }, transaction).AsList();

        var list = new List<ContentTypeDepthItem>();
        if (results.Count == 0)
        {
            return list;
        }

        // Get highest depth value
        var highest = 0;
        // The highest depth sets the length of every series; if the rows span depths 0 to 3,
        // highest is 3 and each list holds 4 slots.
        foreach (var ctv in results)
        {
            if (ctv.Depth > highest)
            {
                highest = ctv.Depth;
            }
        }

        // Instantiate
        var keys = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var hasValues = new Dictionary<int, string>();

        // Keeps only enum members that appear in the results with a nonzero count, so content
        // types absent from the crawl produce no item.
        foreach (var name in Enum.GetNames<ContentType>())
        {
            var value = (int)Enum.Parse<ContentType>(name);
            foreach (var ctv in results)
            {
                var resultValue = (int)ctv.ContentType;
                if (value != resultValue || ctv.Urls == 0) { continue; }
                hasValues.Add(value, name);
                break;
            }
        }

        foreach (var kvp in hasValues)
        {
            // The key is the split camel-case enum name; the lookup below applies the same
            // transform, so the two must stay identical for counts to land.
            var newKey = kvp.Value.SplitCamelCase();
            keys.Add(newKey, CreateList(highest + 1));
        }

        // Add values
        foreach (var ctv in results)
        {
            var key = ctv.ContentType.ToString().SplitCamelCase();
            // Skips rows whose content type was not registered above, such as rows with a zero
            // count.
            if (!keys.ContainsKey(key)) continue;
            // Depth is used directly as the list index. A row with Depth 2 and Urls 15, with
            // highest 3, turns that type's list into [0,0,15,0].
            keys[key][ctv.Depth] = ctv.Urls;
        }

        // Add to list     
        foreach (var name in keys.Keys)
        {
            list.Add(new ContentTypeDepthItem { Name = name, Data = keys[name] });
        }

        return list;
    }

    /// <summary>
    /// Returns a list of `depth` zeros; a depth of 0 gives an empty list.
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

    /// <summary>
    /// Name is the split display name of a content type, and Data[i] is its URL count at depth i.
    /// </summary>
    public sealed record ContentTypeDepthItem
    {
        public string Name { get; set; }

        public List<int> Data { get; set; }
    }


    /// <summary>
    /// Dapper maps rows into this shape; the SQL aliases Depth, ContentType and Urls match these
    /// property names.
    /// </summary>
    private sealed record ContentTypeDepth
    {
        public int Depth { get; set; }

        public ContentType ContentType { get; set; }

        public int Urls { get; set; }
    }
}
