/*
 * Counts internal HTML URL resources by the device type they were crawled as, labelling code 1
 * Mobile and code 2 Desktop, with optional template and segment filters. The SQL runs through
 * Dapper in the caller's transaction, and rows without a label are removed before the list is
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

public class UrlInspectCrawledAsAggeratedQuery : ISavedDatabaseQuery<IEnumerable<PropertyCountItem>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public UrlInspectCrawledAsAggeratedQuery()
    {
    }

    public UrlInspectCrawledAsAggeratedQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }

    public IEnumerable<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Grouping is on the raw code, so each unlisted code produces its own row named '' and all
        // of those rows are dropped below.
        string sql = @"SELECT 
                                    CASE 
                                    WHEN UrlInspectCrawledAs = 1 THEN 'Mobile' 
                                    WHEN UrlInspectCrawledAs = 2 THEN 'Desktop' 
                                    ELSE '' END as Name, 
                                    COUNT(0) as Count 
                                 FROM UrlResource 
                                 WHERE UrlType = @UrlType AND ContentType = @ContentType AND UrlInspectCrawledAs IS NOT NULL 
                                 ";

        if (_templateNumber != 0)
        {
            sql += @" AND TemplateNumber = @TemplateNumber ";
        }

        string segmentIdString = string.Empty;
        // Zero means no segment filter; otherwise %,id,% matches the id only when there is a comma
        // on each side of it in Segments.
        if (_segmentId != 0)
        {
            segmentIdString = $"%,{_segmentId},%";
            sql += @" AND Segments LIKE @SegmentId ";
        }

        sql += @" GROUP BY UrlInspectCrawledAs";

        var counts = connection.Query<PropertyCountItem>(sql, new
        {
            UrlType = UrlType.Internal,
            ContentType = ContentType.HTML,
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdString
        }, transaction);

        List<PropertyCountItem> countItems = new();

        // Only labelled rows are kept, so codes other than 1 and 2 never reach the caller.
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
