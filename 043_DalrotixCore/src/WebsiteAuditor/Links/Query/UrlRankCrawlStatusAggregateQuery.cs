/*
 * Counts crawled URLs per crawl status, split into six bands by their internal followed inlink
 * percentile, and returns one UrlRankMatrix row for each status the database groups. Template and
 * segment filters are added to the SQL only when their values are nonzero.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public class UrlRankCrawlStatusAggregateQuery : ISavedDatabaseQuery<List<UrlRankMatrix>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public UrlRankCrawlStatusAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    /// <summary>
    /// Both fields stay zero, so Execute adds neither filter and counts across all matching URLs.
    /// </summary>
    public UrlRankCrawlStatusAggregateQuery()
    {
    }

    /// <summary>
    /// Percentile bands are right-inclusive: 20 falls in Group1 and 20.5 in Group2, while 0 or NULL
    /// counts as None.
    /// </summary>
    public List<UrlRankMatrix> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Create base query
        var query = @"SELECT
                        CrawlStatus, 
                        COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile = 0 OR InternalFollowedInlinkUrlPercentile IS NULL THEN 1 ELSE NULL END) as None,
                        COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 0 AND InternalFollowedInlinkUrlPercentile <= 20 THEN 1 ELSE NULL END) as Group1,
                        COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 20 AND InternalFollowedInlinkUrlPercentile <= 40 THEN 1 ELSE NULL END) as Group2,
                        COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 40 AND InternalFollowedInlinkUrlPercentile <= 60 THEN 1 ELSE NULL END) as Group3,
                        COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 60 AND InternalFollowedInlinkUrlPercentile <= 80 THEN 1 ELSE NULL END) as Group4,
                        COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 80 AND InternalFollowedInlinkUrlPercentile <= 100 THEN 1 ELSE NULL END) as Group5
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlSource = 0
                        ";

        // Zero means no template filter.
        if (_templateNumber != 0)
        {
            query += " AND TemplateNumber = @TemplateNumber ";
        }

        var segmentIdFormatted = string.Empty;

        if (_segmentId != 0)
        {
            // The commas on both sides mean that for id 5 a stored ",3,5," matches but ",15," does
            // not. A match needs the id wrapped in commas in the stored value.
            segmentIdFormatted = $"%,{_segmentId},%";
            query += " AND Segments LIKE @SegmentId ";
        }

        query += " GROUP BY CrawlStatus";

        // Rows come back dynamic, so each column below is cast by name to the expected type.
        var results = connection.Query(query, new { TemplateNumber = _templateNumber, SegmentId = segmentIdFormatted }, transaction);
        var dataGrid = new List<UrlRankMatrix>();

        foreach (var result in results)
        {
            // The integer CrawlStatus column is cast to the enum, and its name is split for
            // display.
            var crawlStatus = (CrawlStatus)result.CrawlStatus;
            dataGrid.Add(new UrlRankMatrix()
            {
                Name = crawlStatus.ToString().SplitCamelCase(),
                None = (int)result.None,
                Group1 = (int)result.Group1,
                Group2 = (int)result.Group2,
                Group3 = (int)result.Group3,
                Group4 = (int)result.Group4,
                Group5 = (int)result.Group5,
            });
        }

        // Row order is whatever the database returns, since the query has no ORDER BY.
        return dataGrid;
    }
}
