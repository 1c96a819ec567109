/*
 * Counts crawled URLs of type 0 or 1, with content type 1 and indexable status 0 or 4, that do and
 * do not have hreflang annotations. The counts can be narrowed to one template and one segment.
 * The single aggregate row becomes two chart items, Found and Missing, each with a fixed colour.
 */
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public class UrlsWithHreflangAnnotationsCountQuery : ISavedDatabaseQuery<List<PropertyCountItem>>, IDatabaseQuery<List<PropertyCountItem>>
{
    private readonly int _templateNumber;

    private readonly int _segmentId;

    /// <summary>
    /// A value of 0 for either argument means that filter is not applied.
    /// </summary>
    public UrlsWithHreflangAnnotationsCountQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    /// <summary>
    /// Leaves both filters at 0, so all matching URLs are counted.
    /// </summary>
    public UrlsWithHreflangAnnotationsCountQuery()
    {
    }

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // A NULL HasIncomingOrOutgoingHreflang counts as Missing, not Found.
        string query =
            "SELECT\r\n                                    SUM(CASE WHEN HasIncomingOrOutgoingHreflang = 1 THEN 1 ELSE 0 END) AS HreflangUrls,\r\n                                    SUM(CASE WHEN HasIncomingOrOutgoingHreflang IS NULL OR HasIncomingOrOutgoingHreflang = 0 THEN 1 ELSE 0 END) AS Missing\r\n                                    FROM UrlResource\r\n                                    WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1\r\n                                      AND IndexableStatus IN (0, 4)";
        if (_templateNumber != 0)
        {
            query += " AND TemplateNumber = @TemplateNumber ";
        }

        string text = string.Empty;
        if (_segmentId != 0)
        {
            // The comma-wrapped pattern matches whole ids only; for segment 5 the pattern is
            // %,5,%, which matches ',5,' inside Segments but not ',15,'.
            text = $"%,{_segmentId},%";
            query += " AND Segments LIKE @SegmentId ";
        }

        List<dynamic> list = connection.Query(query, new
        {
            TemplateNumber = _templateNumber,
            SegmentId = text
        }, transaction).AsList();
        List<PropertyCountItem> result = new List<PropertyCountItem>();
        // An aggregate with no GROUP BY returns one row even when nothing matches, but SUM over
        // zero rows is NULL. The null checks below therefore turn that case into counts of 0.
        if (list.Count > 0)
        {
            if (list[0].HreflangUrls == null)
            {
                result.Add(new PropertyCountItem
                {
                    Count = 0,
                    Name = "Found",
                    Color = "#21BA45"
                });
            }
            else
            {
                // The result list always holds Found first and Missing second.
                result.Add(new PropertyCountItem
                {
                    Count = (int)list[0].HreflangUrls,
                    Name = "Found",
                    Color = "#21BA45"
                });
            }

            if (list[0].Missing == null)
            {
                result.Add(new PropertyCountItem
                {
                    Count = 0,
                    Name = "Missing",
                    Color = "#DB2828"
                });
            }
            else
            {
                result.Add(new PropertyCountItem
                {
                    Count = (int)list[0].Missing,
                    Name = "Missing",
                    Color = "#DB2828"
                });
            }
        }

        return result;
    }
}
