/*
 * Counts internal HTML URL resources per page fetch state, mapping codes 1 to 11 to labels such as
 * Soft 404 or Server Error (5xx), optionally limited to one template number and one segment. The
 * SQL is assembled from a fixed base plus conditional clauses and executed with Dapper inside the
 * caller's transaction. Rows without a label are dropped.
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

public class UrlInspectPageFetchStateAggeratedQuery : ISavedDatabaseQuery<IEnumerable<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public UrlInspectPageFetchStateAggeratedQuery() { }

    public UrlInspectPageFetchStateAggeratedQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }
    
    public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Codes outside 1 to 11 fall to ELSE '' and are filtered out in C#, so a new state code
        // needs its own WHEN branch here before it can be counted.
        string sql = @"SELECT 
                                    CASE 
                                    WHEN UrlInspectPageFetchState = 1 THEN 'Successful' 
                                    WHEN UrlInspectPageFetchState = 2 THEN 'Soft 404' 
                                    WHEN UrlInspectPageFetchState = 3 THEN 'Blocked by Robots.txt' 
                                    WHEN UrlInspectPageFetchState = 4 THEN 'Not found (404)' 
                                    WHEN UrlInspectPageFetchState = 5 THEN 'Unauthorized (401)' 
                                    WHEN UrlInspectPageFetchState = 6 THEN 'Server Error (5xx)' 
                                    WHEN UrlInspectPageFetchState = 7 THEN 'Redirection Error' 
                                    WHEN UrlInspectPageFetchState = 8 THEN 'Forbidden (403)' 
                                    WHEN UrlInspectPageFetchState = 9 THEN 'Other 4xx'
                                    WHEN UrlInspectPageFetchState = 10 THEN 'Internal Error'
                                    WHEN UrlInspectPageFetchState = 11 THEN 'Invalid URL'
                                    ELSE '' END as Name, 
                                    COUNT(0) as Count 
                                 FROM UrlResource 
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND UrlInspectPageFetchState IS NOT NULL 
                                 ";
        // The optional AND clauses must be appended before GROUP BY is added, because a WHERE
        // condition placed after GROUP BY would be invalid SQL.
        if (_templateNumber != 0)
        {
            sql +=@" AND TemplateNumber = @TemplateNumber ";
        }
        
        string segmentIdString = string.Empty;
        if (_segmentId != 0)
        {
            // For id 7, the pattern %,7,% matches ',2,7,' but not ',17,' or ',70,'.
            segmentIdString = $"%,{_segmentId},%";
            sql += @" AND Segments LIKE @SegmentId ";
        }
        
        sql += @" GROUP BY UrlInspectPageFetchState";

        // TemplateNumber and SegmentId are always bound, even when their clauses are absent.
        var counts = connection.Query<PropertyCountItem>(sql, new
        {
            UrlType = UrlType.Internal,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdString
        }, transaction);

        List<PropertyCountItem> countItems = new();

        // Each group is a distinct code and each code has its own label, so the rows that survive
        // have distinct names.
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
