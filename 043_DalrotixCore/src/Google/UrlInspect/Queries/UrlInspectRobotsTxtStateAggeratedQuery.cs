/*
 * Counts internal HTML URL resources by robots.txt state, with code 1 as Allowed and 2 as
 * Disallowed, optionally within one template number and one segment. The grouped SQL runs through
 * Dapper in the caller's transaction, and unlabelled rows are removed, so at most two rows are
 * returned.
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

public class UrlInspectRobotsTxtStateAggeratedQuery : ISavedDatabaseQuery<IEnumerable<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public UrlInspectRobotsTxtStateAggeratedQuery() { }

    public UrlInspectRobotsTxtStateAggeratedQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }
    public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Other codes map to '' and are dropped, so they count toward neither label.
        string sql = @"SELECT 
                                    CASE 
                                    WHEN UrlInspectRobotsTxtState = 1 THEN 'Allowed' 
                                    WHEN UrlInspectRobotsTxtState = 2 THEN 'Disallowed' 
                                    ELSE '' END as Name, 
                                    COUNT(0) as Count 
                                 FROM UrlResource 
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND UrlInspectRobotsTxtState IS NOT NULL 
                                 ";
        // A template number of 0 means no template filter, not a template numbered 0.
        if (_templateNumber != 0)
        {
            sql +=@" AND TemplateNumber = @TemplateNumber ";
        }
        
        string segmentIdString = string.Empty;
        // A non-zero id adds a LIKE on %,id,%, so %,4,% matches ',1,4,' but not ',14,'.
        if (_segmentId != 0)
        {
            segmentIdString = $"%,{_segmentId},%";
            sql += @" AND Segments LIKE @SegmentId ";
        }

        sql += @" GROUP BY UrlInspectRobotsTxtState";

        // The parameters are bound whether or not their clauses were appended.
        var counts = connection.Query<PropertyCountItem>(sql, new
        {
            UrlType = UrlType.Internal,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdString
        }, transaction);

        List<PropertyCountItem> countItems = new();

        // An empty result set gives an empty list.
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
