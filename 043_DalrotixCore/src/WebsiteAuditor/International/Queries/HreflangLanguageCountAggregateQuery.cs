/*
 * Groups the filtered URL rows by the language part of their hreflang and returns a name/count
 * pair per language, with NULL shown as 'Not Set'. The template and segment clauses are appended
 * only when their ids are nonzero, and the grouping is added last so the filters stay in the WHERE
 * part. The parameterless constructor leaves both ids at 0, so it counts every matching row.
 */
using Dapper;
using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
    public class HreflangLanguageCountAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;
        public HreflangLanguageCountAggregateQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public HreflangLanguageCountAggregateQuery()
        {
        }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            var sql = @"SELECT CASE WHEN HreflangLanguage IS NULL THEN 'Not Set' ELSE HreflangLanguage END as Name, COUNT(0) as Count FROM UrlResource WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1";

            // A template number of 0 disables this filter.
            if (_templateNumber != 0)
            {
                sql += " AND TemplateNumber = @TemplateNumber ";
            }

            string segmentParamValue = string.Empty;

            // A segment id of 0 disables the segment filter, and segmentParamValue then stays
            // empty and unused.
            if (_segmentId != 0)
            {
                // The id must sit between commas to match. Id 4 gives '%,4,%', which matches
                // ',4,9,' but not ',14,'.
                segmentParamValue = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // Rows with no language share one NULL group, which the CASE above labels 'Not Set'.
            sql += " GROUP BY HreflangLanguage ORDER BY HreflangLanguage";

            return connection.Query<PropertyCountItem>(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentParamValue }, transaction: transaction)
                .AsList();
        }
    }
}
