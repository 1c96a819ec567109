/*
 * Bins the LinkEquityScore of UrlType 0 URLs into three ranges and counts URLs in each, with
 * optional template and segment filters. The result always has three items in fixed order: "0-2",
 * "2-7", "7-10". A range with no URLs gets a new item instead of a SQL row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public class LinkEquityScoreAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;

        public LinkEquityScoreAggregateQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public LinkEquityScoreAggregateQuery()
        {
            
        }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Scores below 2 or NULL map to "0-2", 2 up to but not including 7 map to "2-7", and 7
            // to 10 map to "7-10". The ELSE sends anything else to "0-2" too, e.g. a score of 12.
            // DisplayOrder mirrors Name, so grouping by it yields one row per label.
            var query = @"SELECT Name, COUNT(*) as 'Count'
                        FROM (
                            SELECT
                            CASE
                                WHEN LinkEquityScore = 0 OR LinkEquityScore < 2 OR LinkEquityScore IS NULL THEN '0-2'
                                WHEN LinkEquityScore >= 2 AND LinkEquityScore < 7 THEN '2-7'
                                WHEN LinkEquityScore >= 7 AND LinkEquityScore <= 10 THEN '7-10'
                                ELSE '0-2' END as Name,
                            CASE
                                WHEN LinkEquityScore = 0 OR LinkEquityScore < 2 OR LinkEquityScore IS NULL THEN 0
                                WHEN LinkEquityScore >= 2 AND LinkEquityScore < 7 THEN 1
                                WHEN LinkEquityScore >= 7 AND LinkEquityScore <= 10 THEN 2
                                ELSE 0 END as DisplayOrder
                        FROM UrlResource
                        WHERE UrlType = 0";

            // The filters are appended inside the inner query, before it is closed, so they
            // restrict the rows being binned.
            if (_templateNumber != 0)
            {
                query += " AND TemplateNumber = @TemplateNumber ";
            }
            
            var segmentIdFilter = string.Empty;
            if (_segmentId != 0)
            {
                // The pattern "%,{id},%" matches the segment id only as a whole comma-delimited
                // entry.
                segmentIdFilter = $"%,{_segmentId},%";
                query += " AND Segments LIKE @SegmentId ";
            }

            // Closes the subquery and groups its rows by bucket.
            query += ") u GROUP BY u.DisplayOrder";

            var rows = connection.Query<PropertyCountItem>(
                query,
                new
                {
                    TemplateNumber = _templateNumber,
                    SegmentId = segmentIdFilter
                }, transaction: transaction).AsList();

            var results = new List<PropertyCountItem>();
            
            // Each label takes the matching SQL row if one exists, otherwise a new item with only
            // Name set. This keeps the order fixed whatever order SQL returned.
            results.Add(rows.Any(r => string.Equals(r.Name, "0-2", StringComparison.Ordinal)) ? rows.First(r => string.Equals(r.Name, "0-2", StringComparison.Ordinal)) : new PropertyCountItem() { Name = "0-2" });
            results.Add(rows.Any(r => string.Equals(r.Name, "2-7", StringComparison.Ordinal)) ? rows.First(r => string.Equals(r.Name, "2-7", StringComparison.Ordinal)) : new PropertyCountItem() { Name = "2-7" });
            results.Add(rows.Any(r => string.Equals(r.Name, "7-10", StringComparison.Ordinal)) ? rows.First(r => string.Equals(r.Name, "7-10", StringComparison.Ordinal)) : new PropertyCountItem() { Name = "7-10" });

            return results;
        }
    }
}
