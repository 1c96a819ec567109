/*
 * Counts how many filtered pages have duplicates and how many are unique for each of seven
 * measures: content, title, title plus meta description, meta description, H1, URL and near
 * duplicate. The counts come back as a single DuplicateStatistics row. Constructor values narrow
 * the count to one template number or one segment id, and zero means no filter. The parameterless
 * constructor leaves both values at zero, so it counts the whole filtered set.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

public class FetchDuplicateAggregateCountQuery : ISavedDatabaseQuery<DuplicateStatistics>,
    IDatabaseQuery<DuplicateStatistics>,
    ISavedSegmentDatabaseQuery<DuplicateStatistics>
  {
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public FetchDuplicateAggregateCountQuery(
        int templateNumber,
        int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    /// <summary>
    /// Both fields stay 0, so Execute adds neither the template condition nor the segment
    /// condition.
    /// </summary>
    public FetchDuplicateAggregateCountQuery() { }

    public DuplicateStatistics Execute(
        IDbConnection connection,
        IDbTransaction transaction)
    {
        // In each column, a count above zero is counted as a duplicate and NULL or zero as unique.
        // The WHERE clause keeps only rows that match the listed UrlType, CrawlStatus, ContentType
        // and IndexableStatus codes and whose ContainPaginationsCanonical is NULL or 0. If no rows
        // match, SQL SUM returns NULL in every column.
        var sqlStatementBuilder = $@"SELECT
                                                SUM(CASE WHEN DuplicateContentCount > 0 THEN 1 ELSE 0 END) as DuplicateContent,
                                                SUM(CASE WHEN DuplicateContentCount IS NULL OR DuplicateContentCount = 0 THEN 1 ELSE 0 END) as UniqueContent,
                                                SUM(CASE WHEN DuplicateTitleCount > 0 THEN 1 ELSE 0 END) as DuplicateTitles,
                                                SUM(CASE WHEN DuplicateTitleCount IS NULL OR DuplicateTitleCount = 0 THEN 1 ELSE 0 END) as UniqueTitles,
                                                SUM(CASE WHEN DuplicateTitleAndMetaDescriptionCount > 0 THEN 1 ELSE 0 END) as DuplicateTitlesAndMetaDescriptions,
                                                SUM(CASE WHEN DuplicateTitleAndMetaDescriptionCount IS NULL OR DuplicateTitleAndMetaDescriptionCount = 0 THEN 1 ELSE 0 END) as UniqueTitlesAndMetaDescriptions,
                                                SUM(CASE WHEN DuplicateMetaDescriptionCount > 0 THEN 1 ELSE 0 END) as DuplicateMetaDescriptions,
                                                SUM(CASE WHEN DuplicateMetaDescriptionCount IS NULL OR DuplicateMetaDescriptionCount = 0 THEN 1 ELSE 0 END) as UniqueMetaDescriptions,
                                                SUM(CASE WHEN DuplicateH1Count > 0 THEN 1 ELSE 0 END) as DuplicateH1s,
                                                SUM(CASE WHEN DuplicateH1Count IS NULL OR DuplicateH1Count = 0 THEN 1 ELSE 0 END) as UniqueH1s,
                                                SUM(CASE WHEN DuplicateUrlCount > 0 THEN 1 ELSE 0 END) as DuplicateUrls,
                                                SUM(CASE WHEN DuplicateUrlCount IS NULL OR DuplicateUrlCount = 0 THEN 1 ELSE 0 END) as UniqueUrls,
                                                SUM(CASE WHEN NearDuplicateCount > 0 THEN 1 ELSE 0 END) as NearDuplicates,
                                                SUM(CASE WHEN NearDuplicateCount IS NULL OR NearDuplicateCount = 0 THEN 1 ELSE 0 END) as UniqueNearDuplicates
                                                FROM UrlResource
                                                WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0 AND (ContainPaginationsCanonical IS NULL OR ContainPaginationsCanonical = 0)";

        // Zero is the int default and means no template filter, so template number 0 itself cannot
        // be selected.
        if (_templateNumber != default)
        {
            sqlStatementBuilder += " AND TemplateNumber = @TemplateNumber ";
        }

        string segment = string.Empty;
        if (_segmentId != default)
        {
            // Segments is matched as a comma-delimited list with a comma needed on both sides of
            // the id. For example, segment 7 becomes %,7,%, which matches ,3,7,12, but not ,17,
            // and not a value ending in 7 without a trailing comma.
            segment = $"%,{_segmentId},%";
            sqlStatementBuilder += " AND Segments LIKE @SegmentId ";
        }

        // Both parameters are always passed, and a disabled filter's value is simply not
        // referenced by the SQL.
        var result =  connection.Query<DuplicateStatistics>(sqlStatementBuilder, new { TemplateNumber = _templateNumber, SegmentId = segment }, transaction);
        // An aggregate query without GROUP BY returns exactly one row, even when no rows match, so
        // First always has a row.
        return result.First(); //should only be one record
    }

}
