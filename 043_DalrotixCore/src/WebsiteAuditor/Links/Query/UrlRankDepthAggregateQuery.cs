/*
 * Counts crawled URLs at each depth and splits them into six buckets by their internal followed
 * inlink percentile, returning one UrlRankMatrix per depth. The SQL is built in steps: fixed
 * filters first, then the optional template and segment filters, then the grouping. Dapper runs it
 * on the caller's connection and transaction.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public class UrlRankDepthAggregateQuery(int templateNumber, int segmentId) : ISavedDatabaseQuery<List<UrlRankMatrix>>
{
    private readonly int _templateNumber = templateNumber;
    private readonly int _segmentId = segmentId;

    /// <summary>
    /// Zero for both values turns off both optional filters, so this instance counts across all
    /// templates and segments.
    /// </summary>
    public UrlRankDepthAggregateQuery() : this(0, 0)
    {
    }

    public List<UrlRankMatrix> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Each bucket includes its upper bound, so a percentile of exactly 20 counts in Group1 and
        // 21 counts in Group2. Zero and NULL both count as None. A value below 0 or above 100
        // falls in no bucket.
        var sql = @"SELECT
                    Depth,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile = 0 OR InternalFollowedInlinkUrlPercentile IS NULL THEN 1 ELSE NULL END) as None,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 0 AND InternalFollowedInlinkUrlPercentile <= 20 THEN 1 ELSE NULL END) as Group1,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 20 AND InternalFollowedInlinkUrlPercentile <= 40 THEN 1 ELSE NULL END) as Group2,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 40 AND InternalFollowedInlinkUrlPercentile <= 60 THEN 1 ELSE NULL END) as Group3,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 60 AND InternalFollowedInlinkUrlPercentile <= 80 THEN 1 ELSE NULL END) as Group4,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 80 AND InternalFollowedInlinkUrlPercentile <= 100 THEN 1 ELSE NULL END) as Group5
                    FROM UrlResource
                    WHERE UrlType = 0 AND CrawlSource = 0 AND Depth IS NOT NULL
                    ";

        if (_templateNumber != 0)
        {
            sql += " AND TemplateNumber = @TemplateNumber ";
        }

        var segment = string.Empty;

        if (_segmentId != 0)
        {
            // The commas in the pattern make segment 7 give "%,7,%", which matches ",3,7,9," but
            // not ",17,".
            segment = $"%,{_segmentId},%";

            sql += " AND Segments LIKE @SegmentId ";
        }

        // The grouping is appended last so that it follows every WHERE condition added above.
        sql += " GROUP BY Depth";

        var records = connection.Query(sql
            , new { TemplateNumber = _templateNumber, SegmentId = segment }
            , transaction)
            .AsList();

        var collection = new List<UrlRankMatrix>();

        foreach (var item in records)
        {
            // Name holds the depth as text. The order of the list is whatever the database
            // returns, since the query has no ORDER BY.
            collection.Add(new UrlRankMatrix
            {
                Name = item.Depth.ToString(),
                None = (int)item.None,
                Group1 = (int)item.Group1,
                Group2 = (int)item.Group2,
                Group3 = (int)item.Group3,
                Group4 = (int)item.Group4,
                Group5 = (int)item.Group5,
            });
        }

        return collection;
    }
}
