/*
 * Buckets internal HTML URL resources into eight ranges by days since last crawl and returns the
 * counts as a list of eight numbers in range order. Execute builds one shared optional filter
 * fragment and repeats it in eight COUNT statements sent as a single batch. It then reads the
 * result sets back one by one through Dapper's multi-reader.
 */
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Core.Reports.Charts;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dapper;
using Dalrotix.Core.Reports.Display;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Google.UrlInspect.Queries;

public class UrlInspectLastCrawlDaysAggeratedQuery : ISavedDatabaseQuery<List<long>>
{
    private readonly int _templateNumber;
    private readonly int _segmentId;

    public UrlInspectLastCrawlDaysAggeratedQuery() { }

    public UrlInspectLastCrawlDaysAggeratedQuery(int templateNumber, int segmentId)
    {
        _templateNumber = templateNumber;
        _segmentId = segmentId;
    }
    
    public List<long> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // wherePart is inserted into all eight statements, so a template or segment filter narrows
        // every bucket in the same way.
        string wherePart = string.Empty;
        if (_templateNumber != 0)
        {
            wherePart += @" AND TemplateNumber = @TemplateNumber ";
        }

        string segmentIdString = string.Empty;
        if (_segmentId != 0)
        {
            // %,id,% matches the id only when it stands between commas in Segments.
            segmentIdString = $"%,{_segmentId},%";
            wherePart += @" AND Segments LIKE @SegmentId ";
        }

        // The ranges are 0, (0,7], (7,14], (14,30], (30,60], (60,90], (90,180] and above 180, so a
        // value of 7 falls in the second, 14 in the third and 181 in the last. NULL and negative
        // values fall in none of them. UrlType and ContentType are written as literals here rather
        // than passed as parameters.
        string sql = $@"
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 {wherePart} AND UrlInspectLastCrawlDays = 0;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 {wherePart} AND UrlInspectLastCrawlDays > 0 AND UrlInspectLastCrawlDays <= 7;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 {wherePart} AND UrlInspectLastCrawlDays > 7 AND UrlInspectLastCrawlDays <= 14;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 {wherePart} AND UrlInspectLastCrawlDays > 14 AND UrlInspectLastCrawlDays <= 30;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 {wherePart} AND UrlInspectLastCrawlDays > 30 AND UrlInspectLastCrawlDays <= 60;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 {wherePart} AND UrlInspectLastCrawlDays > 60 AND UrlInspectLastCrawlDays <= 90;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 {wherePart} AND UrlInspectLastCrawlDays > 90 AND UrlInspectLastCrawlDays <= 180;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND ContentType = 1 {wherePart} AND UrlInspectLastCrawlDays > 180;";

        List<long> result = new List<long>();
        using var multi = connection.QueryMultiple(sql, new
        {
            TemplateNumber = _templateNumber,
            SegmentId = segmentIdString
        }, transaction);

        // Each Read consumes the next result set, so these calls must stay in the same order as
        // the SELECTs; FirstOrDefault yields 0 if a set has no row.
        result.Add(multi.Read<long>().FirstOrDefault());
        result.Add(multi.Read<long>().FirstOrDefault());
        result.Add(multi.Read<long>().FirstOrDefault());
        result.Add(multi.Read<long>().FirstOrDefault());
        result.Add(multi.Read<long>().FirstOrDefault());
        result.Add(multi.Read<long>().FirstOrDefault());
        result.Add(multi.Read<long>().FirstOrDefault());
        result.Add(multi.Read<long>().FirstOrDefault());

        return result;
    }
}
