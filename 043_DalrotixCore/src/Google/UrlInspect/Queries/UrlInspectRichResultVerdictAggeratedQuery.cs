/*
 * Counts internal HTML URL resources per rich result verdict, labelling codes 1 to 4, and can
 * narrow the count to one template number and one segment id. Execute builds the grouped SQL, runs
 * it through Dapper in the caller's transaction, and returns only the rows that received a label.
 */
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.Reports.Charts;
using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;
using Dalrotix.Core.Reports.Display;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Google.UrlInspect.Queries;

public class UrlInspectRichResultVerdictAggeratedQuery : ISavedDatabaseQuery<IEnumerable<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public UrlInspectRichResultVerdictAggeratedQuery() { }

    public UrlInspectRichResultVerdictAggeratedQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }
    
    public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // A code with no WHEN branch becomes '' and its URLs disappear from the output rather than
        // showing up as a separate group.
        string sql = @"SELECT 
                                    CASE 
                                    WHEN UrlInspectRichResultVerdict = 1 THEN 'Valid' 
                                    WHEN UrlInspectRichResultVerdict = 2 THEN 'Warnings' 
                                    WHEN UrlInspectRichResultVerdict = 3 THEN 'Error' 
                                    WHEN UrlInspectRichResultVerdict = 4 THEN 'Excluded' 
                                    ELSE '' END as Name, 
                                    COUNT(0) as Count 
                                 FROM UrlResource 
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND UrlInspectRichResultVerdict IS NOT NULL 
                                 ";
        if (_templateNumber != 0)
        {
            sql +=@" AND TemplateNumber = @TemplateNumber ";
        }
        
        string segmentIdString = string.Empty;
        // Segment 0 means all segments; any other id is matched with %,id,%, so it must sit
        // between commas in Segments.
        if (_segmentId != 0)
        {
            segmentIdString = $"%,{_segmentId},%";
            sql += @" AND Segments LIKE @SegmentId ";
        }

        // GROUP BY uses the raw code rather than the label, so one row comes back for each code
        // present.
        sql += @" GROUP BY UrlInspectRichResultVerdict";

        var counts = connection.Query<PropertyCountItem>(sql, new
        {
            UrlType = UrlType.Internal,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdString
        }, transaction);

        List<PropertyCountItem> countItems = new();

        // The filtered list is returned; when no URLs match, it is empty rather than null.
        foreach (var item in counts)
        {
            if (!item.Name.IsNullOrEmpty())
            {
                countItems.Add(item);
            }
        }

        return countItems;
    }
}
