/*
 * Counts internal HTML URL resources by sitemap indexing code, with codes 1 to 3 labelled Not
 * Submitted, Indexed or Not Indexed, and with optional template and segment filters. Execute
 * appends the filters, groups by the raw code, runs the SQL with Dapper in the caller's
 * transaction, and returns only labelled rows, at most three.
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

public class UrlInspectSitemapsAggeratedQuery : ISavedDatabaseQuery<IEnumerable<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public UrlInspectSitemapsAggeratedQuery() { }

    public UrlInspectSitemapsAggeratedQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }
    
    public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Codes other than 1, 2 and 3 map to '' and are excluded from the returned counts.
        string sql = @"SELECT 
                                    CASE 
                                    WHEN UrlInspectSitemapIndexed = 1 THEN 'Not Submitted'
                                    WHEN UrlInspectSitemapIndexed = 2 THEN 'Indexed'
                                    WHEN UrlInspectSitemapIndexed = 3 THEN 'Not Indexed'
                                    ELSE '' END as Name, 
                                    COUNT(0) as Count 
                                 FROM UrlResource 
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND UrlInspectSitemapIndexed IS NOT NULL 
                                 ";

        // A value of 0 for the template or the segment means that filter is skipped.
        if (_templateNumber != 0)
        {
            sql +=@" AND TemplateNumber = @TemplateNumber ";
        }
        
        string segmentIdString = string.Empty;
        if (_segmentId != 0)
        {
            // %,id,% requires a comma on both sides of the id in Segments, so id 3 does not match
            // ',13,'.
            segmentIdString = $"%,{_segmentId},%";
            sql += @" AND Segments LIKE @SegmentId ";
        }

        sql += @" GROUP BY UrlInspectSitemapIndexed";

        var counts = connection.Query<PropertyCountItem>(sql, new
        {
            UrlType = UrlType.Internal,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdString
        }, transaction);

        List<PropertyCountItem> countItems = new();
        
        // The list keeps the database row order; no sorting is applied.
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
