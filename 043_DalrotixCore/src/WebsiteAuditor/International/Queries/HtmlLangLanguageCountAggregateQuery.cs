/*
 * Counts the filtered URL rows per value of the Language column and returns name/count pairs, with
 * NULL reported as 'Not Set'. It groups on Language, not on the raw HtmlLanguage text, so
 * different raw values that share a language fall into one group. Template and segment clauses are
 * added only for nonzero ids, ahead of the grouping, and the parameterless constructor applies
 * neither.
 */
using Dapper;
using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
    public class HtmlLangLanguageCountAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;
        public HtmlLangLanguageCountAggregateQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public HtmlLangLanguageCountAggregateQuery()
        {
        }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            var sql = @"SELECT
                        CASE WHEN Language IS NULL THEN 'Not Set' ELSE Language END as Name,
                        COUNT(0) as Count
                        FROM UrlResource
                        WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1
                        ";

            if (_templateNumber != 0)
            {
                // Zero means no template restriction.
                sql += " AND TemplateNumber = @TemplateNumber ";
            }

            string segmentParamValue = string.Empty;

            // A segment id of 0 skips the segment clause, and the pattern then stays empty.
            if (_segmentId != 0)
            {
                // Segment 9 gives '%,9,%', which matches ',2,9,' but not ',19,' or ',91,'.
                segmentParamValue = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // Rows with a NULL Language form a single group, which the CASE labels 'Not Set'.
            sql += " GROUP BY Language ORDER BY Language";

            return connection.Query<PropertyCountItem>(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentParamValue }, transaction: transaction)
                .AsList();
        }
    }
}
