/*
 * Counts internal HTML URL resources per indexing state code and turns codes 1 to 4 into readable
 * labels, either for the whole site or narrowed by template number and segment id. Execute appends
 * only the filters whose values are non-zero, binds the parameters with Dapper within the caller's
 * transaction, and returns the labelled rows.
 */
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Google.UrlInspect.Queries;

public class UrlInspectIndexingStateAggeratedQuery : ISavedDatabaseQuery<IEnumerable<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public UrlInspectIndexingStateAggeratedQuery() { }

    public UrlInspectIndexingStateAggeratedQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }
    
    public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Any code outside 1 to 4 maps to '' and is discarded later, so its URLs are left out of
        // every total.
        string sql = @"SELECT 
                                    CASE 
                                    WHEN UrlInspectIndexingState = 1 THEN 'Allowed' 
                                    WHEN UrlInspectIndexingState = 2 THEN 'Blocked Noindex Meta Tag' 
                                    WHEN UrlInspectIndexingState = 3 THEN 'Blocked Noindex HTTP Header' 
                                    WHEN UrlInspectIndexingState = 4 THEN 'Blocked Noindex Robots.Txt' 
                                    ELSE '' END as Name, 
                                    COUNT(0) as Count 
                                 FROM UrlResource 
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND UrlInspectIndexingState IS NOT NULL 
                                 ";
        // A template number of 0 adds no clause; the TemplateNumber parameter is still bound but
        // is not referenced.
        if (_templateNumber != 0)
        {
            sql +=@" AND TemplateNumber = @TemplateNumber ";
        }
        
        string segmentIdString = string.Empty;
        if (_segmentId != 0)
        {
            // For id 12 the pattern is %,12,%, which matches ',4,12,' but not ',112,'.
            segmentIdString = $"%,{_segmentId},%";
            sql += @" AND Segments LIKE @SegmentId ";
        }
        
        sql += @" GROUP BY UrlInspectIndexingState";

        var counts = connection.Query<PropertyCountItem>(sql, new
        {
            UrlType = UrlType.Internal,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdString
        }, transaction);

        List<PropertyCountItem> countItems = new();

        // Rows keep the database order; nothing is sorted here, unlike in the coverage chart
        // query.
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
