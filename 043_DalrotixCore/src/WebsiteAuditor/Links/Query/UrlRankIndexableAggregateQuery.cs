/*
 * Builds a chart matrix of URL rank percentiles split by indexability. UrlResource rows are
 * grouped by IndexableStatusIsIndexable and counted into six percentile bands, optionally narrowed
 * to one template and one segment. Execute assembles the SQL from the filters set in the
 * constructor and runs it through Dapper on the given connection and transaction. It then copies
 * the dynamic rows into UrlRankMatrix objects.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public class UrlRankIndexableAggregateQuery : ISavedDatabaseQuery<List<UrlRankMatrix>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public UrlRankIndexableAggregateQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    /// <summary>
    /// Leaves both fields at 0, and Execute treats 0 as no template filter and no segment filter.
    /// </summary>
    public UrlRankIndexableAggregateQuery()
    {

    }

    public List<UrlRankMatrix> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Each band includes its upper bound and excludes its lower one, so a percentile of 20
        // falls in Group1 and 21 in Group2. A percentile of 0 or NULL goes to None. Rows with NULL
        // indexability are filtered out by the WHERE clause.
        var sql = @"SELECT
                    CASE
                        WHEN IndexableStatusIsIndexable = 1 THEN 'Indexable'
                        WHEN IndexableStatusIsIndexable = 0 THEN 'Not Indexable'
                        ELSE 'NA' END as Name,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile = 0 OR InternalFollowedInlinkUrlPercentile IS NULL THEN 1 ELSE NULL END) as None,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 0 AND InternalFollowedInlinkUrlPercentile <= 20 THEN 1 ELSE NULL END) as Group1,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 20 AND InternalFollowedInlinkUrlPercentile <= 40 THEN 1 ELSE NULL END) as Group2,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 40 AND InternalFollowedInlinkUrlPercentile <= 60 THEN 1 ELSE NULL END) as Group3,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 60 AND InternalFollowedInlinkUrlPercentile <= 80 THEN 1 ELSE NULL END) as Group4,
                    COUNT(CASE WHEN InternalFollowedInlinkUrlPercentile > 80 AND InternalFollowedInlinkUrlPercentile <= 100 THEN 1 ELSE NULL END) as Group5
                    FROM UrlResource
                    WHERE UrlType = 0 AND CrawlSource = 0 AND IndexableStatusIsIndexable IS NOT NULL ";

        if (_templateNumber != 0)
        {
            sql += " AND TemplateNumber = @TemplateNumber ";
        }

        var segmentUrlRelationship = string.Empty;
        if (_segmentId != 0)
        {
            // Wrapping the id in commas treats Segments as a comma-delimited list. For id 7 the
            // pattern is "%,7,%", which matches ",3,7,12," but not ",17,". A stored id only
            // matches when it has a comma on each side.
            segmentUrlRelationship = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        // With grouping on indexability, the result has at most two rows, one labelled Indexable
        // and one labelled Not Indexable.
        sql += " GROUP BY IndexableStatusIsIndexable";

        var dapperIndexDictionary = connection.Query(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentUrlRelationship }, transaction).AsList();

        var fullChartDictionary = new List<UrlRankMatrix>();

        foreach (var item in dapperIndexDictionary)
        {
            // Each dynamic count is cast to int for the matrix, and Name carries the label
            // produced by the CASE.
            fullChartDictionary.Add(new UrlRankMatrix()
            {
                Name = item.Name,
                None = (int)item.None,
                Group1 = (int)item.Group1,
                Group2 = (int)item.Group2,
                Group3 = (int)item.Group3,
                Group4 = (int)item.Group4,
                Group5 = (int)item.Group5
            });
        }
        // Returns an empty list when no rows match the filters.
        return fullChartDictionary;
    }
}
