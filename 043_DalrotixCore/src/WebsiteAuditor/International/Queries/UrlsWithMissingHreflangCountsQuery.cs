/*
 * Counts indexable URL rows in UrlResource per Hreflang value and returns, for each value, how
 * many matching rows do not carry it. A scalar total and a grouped count run over the same filter,
 * and each group's count is then replaced by the total minus that count. Template and segment
 * filters are added only when their value is nonzero. Both queries use the caller's connection and
 * transaction.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
    public class UrlsWithMissingHreflangCountsQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        readonly int _templateNumber;
        readonly int _segmentId;

        public UrlsWithMissingHreflangCountsQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        /// <summary>
        /// Leaves both fields at 0, so neither the template nor the segment filter is applied.
        /// </summary>
        public UrlsWithMissingHreflangCountsQuery()
        {
        }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            string totalCountSql = "SELECT COUNT(0) FROM UrlResource WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0 ";
            if (_templateNumber != 0)
            {
                totalCountSql += " AND TemplateNumber = @TemplateNumber ";
            }
            var segmentIdFilter = string.Empty;
            if (_segmentId != 0)
            {
                // Commas around the id mean segment 5 matches a Segments value containing ",5,"
                // but not one holding only ",15,".
                segmentIdFilter = $"%,{_segmentId},%";
                totalCountSql += " AND Segments LIKE @SegmentId ";
            }
            var totalCount = connection.ExecuteScalar<int>(totalCountSql, new { TemplateNumber = _templateNumber, SegmentId = segmentIdFilter }, transaction);

            string sql = "SELECT Hreflang as Name, COUNT(0) as Count FROM UrlResource WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND IndexableStatus = 0 ";
            if (_templateNumber != 0)
            {
                sql += " AND TemplateNumber = @TemplateNumber ";
            }
            // The filter is rebuilt exactly as for the total, so both queries count the same rows
            // and the subtraction stays consistent.
            segmentIdFilter = string.Empty;
            if (_segmentId != 0)
            {
                segmentIdFilter = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }
            sql += " GROUP BY Hreflang ORDER BY Hreflang";            

            var hreflangs = connection.Query<PropertyCountItem>(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentIdFilter }, transaction, buffered: true).AsList();
            // With a total of 100 and a group Count of 30, that entry becomes 70.
            foreach (PropertyCountItem hreflang in hreflangs)
            {
                // Instead of adding all the indexable URLs without an hreflang in HREFLANGS count list, we subtract the count of indexable URLs 
                // without an hreflang from the total URLs count to get the count of URLs without an hreflang
                hreflang.Count = totalCount - hreflang.Count;
            }

            // The list is empty when no rows match.
            return hreflangs;
        }
    }
}
