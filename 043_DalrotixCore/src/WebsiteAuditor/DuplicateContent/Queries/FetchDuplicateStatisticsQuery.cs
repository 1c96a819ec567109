/*
 * Counts how many indexable HTML URL resources show each kind of duplication, optionally narrowed
 * to one template and one segment. The SQL is built from a fixed aggregate query plus optional
 * filters, then Dapper maps the single result row onto DuplicateStatistics.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Http;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public class FetchDuplicateStatisticsQuery : ISavedDatabaseQuery<DuplicateStatistics>
{
    /// <summary>
    /// Zero means no template filter; the same holds for the segment id.
    /// </summary>
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public FetchDuplicateStatisticsQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    // Used for deserializing stored data please do
    // not remove or change this.
    public FetchDuplicateStatisticsQuery()
    {
    }

    public DuplicateStatistics Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Because the WHERE clause already requires Indexable = 1, the Indexable sum equals the
        // number of matched rows.
        var sql = @"SELECT SUM(CASE WHEN DuplicateContentCount > 0 THEN 1 ELSE 0 END) as DuplicateContent,
                SUM(CASE WHEN DuplicateTitleCount > 0 THEN 1 ELSE 0 END) as DuplicateTitles,
                SUM(CASE WHEN DuplicateTitleAndMetaDescriptionCount > 0 THEN 1 ELSE 0 END) as DuplicateTitlesAndMetaDescriptions,
                SUM(CASE WHEN DuplicateMetaDescriptionCount > 0 THEN 1 ELSE 0 END) as DuplicateMetaDescriptions,
                SUM(CASE WHEN NearDuplicateCount > 0 THEN 1 ELSE 0 END) as NearDuplicates,
                SUM(CASE WHEN DuplicateUrlCount > 0 THEN 1 ELSE 0 END) as DuplicateUrls,
                SUM(CASE WHEN Indexable = 1 THEN 1 ELSE 0 END) as Indexable
                FROM UrlResource
                WHERE Indexable = 1 AND ContentType = @ContentType";

        if (_templateNumber != 0)
            sql += " AND TemplateNumber = @TemplateNumber ";

        var segment = string.Empty;
        if (_segmentId != 0)
        {
            // Segments is matched with comma delimiters, so id 7 gives "%,7,%", which matches
            // ",3,7,9," but not ",17,".
            segment = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        // An aggregate with no GROUP BY always yields one row, so First finds a row even when no
        // URLs match.
        return connection.Query<DuplicateStatistics>(sql, new { ContentType = ContentType.HTML, TemplateNumber = _templateNumber, SegmentId = segment }, transaction).First();
    }

}
