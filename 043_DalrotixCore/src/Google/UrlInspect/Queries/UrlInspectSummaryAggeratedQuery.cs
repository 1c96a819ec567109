/*
 * Counts internal HTML URLs by their URL inspection summary code and returns one labelled count
 * per code, optionally limited to one template and one segment. Codes 0 to 5 get display names.
 * Any other code gets an empty name and is dropped after the query, and rows whose summary is null
 * are left out in SQL.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Google.UrlInspect.Queries;

public class UrlInspectSummaryAggeratedQuery :
    ISavedDatabaseQuery<IEnumerable<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    /// <summary>
    /// Leaves template and segment at 0, which means no filter on either, so all internal HTML URLs
    /// with a summary are counted.
    /// </summary>
    public UrlInspectSummaryAggeratedQuery()
    {
    }

    public UrlInspectSummaryAggeratedQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }


    public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sql = @"SELECT 
                                    CASE 
                                    WHEN UrlInspectSummary = 0 THEN 'Unknown' 
                                    WHEN UrlInspectSummary = 1 THEN 'On Google' 
                                    WHEN UrlInspectSummary = 2 THEN 'On Google (issues)' 
                                    WHEN UrlInspectSummary = 3 THEN 'Not on Google (errors)' 
                                    WHEN UrlInspectSummary = 4 THEN 'Not on Google' 
                                    WHEN UrlInspectSummary = 5 THEN 'Alternate URL' 
                                    ELSE '' END as Name, 
                                    COUNT(0) as Count 
                                 FROM UrlResource 
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND UrlInspectSummary IS NOT NULL 
                                 ";

        // A template number of 0 means any template.
        if (_templateNumber != 0)
            sql += " AND TemplateNumber = @TemplateNumber ";

        var segmentId = string.Empty;
        if (_segmentId != 0)
        {
            // For segment 7 the pattern is %,7,%, which matches a Segments value containing ,7,
            // but not one containing only ,17, or ,70,.
            segmentId = $"%,{_segmentId},%";
            sql += " AND Segments LIKE @SegmentId ";
        }

        // Grouping is by the code, not the label, so each unmapped code still forms its own group
        // with an empty name.
        sql += " GROUP BY UrlInspectSummary";

        // TemplateNumber and SegmentId are always passed, even when the SQL does not refer to
        // them.
        var results = connection.Query<PropertyCountItem>(sql, new
        {
            UrlType = UrlType.Internal,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segmentId
        }, transaction);

        var response = new List<PropertyCountItem>();

        foreach (var item in results)
        {
            // Removes the empty-name groups left by codes outside 0 to 5.
            if (!item.Name.IsNullOrEmpty())
                response.Add(item);
        }

        return response;
    }
}
