/*
 * Groups the filtered URL rows by their raw hreflang value and returns one name/count pair per
 * value, with NULL values reported under the label 'Not Set'. The SQL text is built in steps: a
 * fixed base filter, then the optional template and segment clauses, then the grouping. Each
 * filter is appended only when its id is nonzero, and the parameterless constructor leaves both
 * ids at 0, so it counts across all templates and segments.
 */
using Dapper;
using System.Collections.Generic;
using System.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
    public class HreflangCountAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;
        public HreflangCountAggregateQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public HreflangCountAggregateQuery()
        {
        }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            var sql = @"SELECT CASE WHEN Hreflang IS NULL THEN 'Not Set' ELSE Hreflang END as Name, COUNT(0) as Count
                        FROM UrlResource
                        WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1";

            // A template number of 0 means no template filter.
            if (_templateNumber != 0)
            {
                sql += " AND TemplateNumber = @TemplateNumber ";
            }

            string segmentParamValue = string.Empty;

            if (_segmentId != 0)
            {
                // The pattern matches only when the id sits between two commas. For example, id 7
                // gives '%,7,%', which matches ',3,7,12,' but not ',17,'.
                segmentParamValue = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // GROUP BY must come after every appended WHERE clause, so it is added last.
            sql += " GROUP BY Hreflang ORDER BY Hreflang";

            return connection.Query<PropertyCountItem>(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentParamValue  }, transaction: transaction)
                .AsList();
        }
    }
}
