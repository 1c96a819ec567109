/*
 * Counts crawled URL rows that have or lack an HTML language value and returns the two totals as
 * named items, "Found" then "Missing". Execute starts from fixed filters and appends template and
 * segment filters only when the stored ids are nonzero. It runs the SQL with Dapper and maps the
 * single aggregate row into the list.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
    public class HtmlLangSumAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        readonly int _templateNumber;
        readonly int _segmentId;

        public HtmlLangSumAggregateQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public HtmlLangSumAggregateQuery()
        {
        }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var sql = @"SELECT
                                    SUM(CASE WHEN HtmlLanguage IS NOT NULL THEN 1 ELSE 0 END) AS Urls,
                                    SUM(CASE WHEN HtmlLanguage IS NULL THEN 1 ELSE 0 END) AS Missing
                                    FROM UrlResource
                                    WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1";

            // A template number of zero adds no filter, so every template is counted; the
            // parameter is still sent but goes unreferenced.
            if (_templateNumber != default)
                sql += " AND TemplateNumber = @TemplateNumber ";

            var segmentId = string.Empty;
            if(_segmentId != default)
            {
                // Wrapping the id in commas matches it only as a whole entry in a comma-separated
                // list, so 5 matches ",3,5,9," but not ",15,".
                segmentId = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            } 

            var result = connection.Query(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentId }, transaction).AsList();

            var dbResult = new List<PropertyCountItem>();

            // An aggregate SELECT without GROUP BY yields one row even when nothing matches, so
            // this normally holds.
            if(result.Count > 0)
            {
                dbResult.Add(new PropertyCountItem
                {
                    Count = result[0].Urls == null ? 0 : (int)result[0].Urls,
                    Name = "Found"
                });
                dbResult.Add(new PropertyCountItem
                {
                    Count = result[0].Missing == null ? 0 : (int)result[0].Missing,
                    Name = "Missing"
                });
            }

            return dbResult;
        }

    }
}
