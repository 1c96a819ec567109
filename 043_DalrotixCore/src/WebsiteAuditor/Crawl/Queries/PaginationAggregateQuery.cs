/*
 * Counts crawled internal URLs as Paginated or Not Paginated, optionally narrowed by template and
 * segment. The fixed filter restricts rows to UrlType 0, CrawlStatus 1 and ContentType 1, and the
 * result holds at most two name-and-count items.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries
{
    public class PaginationAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {

        private readonly int _templateNumber;
        private readonly int _segmentId;

        public PaginationAggregateQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }
        
        /// <summary>
        /// Leaves both filters at zero, so neither the template nor the segment clause is added.
        /// </summary>
        public PaginationAggregateQuery()
        {
            
        }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var sql = @"SELECT CASE WHEN IsPaginated = 1 THEN 'Paginated' ELSE 'Not Paginated' END as Name, COUNT(0) as Count
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1";
            
            // Unlike the scoped queries, the template filter here applies whenever a template is
            // given.
            if (_templateNumber != default)
                sql += "  AND TemplateNumber = @TemplateNumber ";

            var segmentParameter = string.Empty;
            if (_segmentId != default)
            {
                segmentParameter = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // Grouping uses the Name alias, so NULL and 0 in IsPaginated fall into the same Not
            // Paginated group.
            sql += " GROUP BY Name";

            return connection.Query<PropertyCountItem>(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentParameter }, transaction).AsList();
        }
    }
}
