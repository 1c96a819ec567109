/*
 * Counts internal URLs that have at least one internal followed inlink, grouped and ordered by
 * their stored percentile value. The SQL is built in pieces: the fixed SELECT and WHERE come
 * first, then the optional template and segment filters, then GROUP BY and ORDER BY. That order
 * keeps every filter inside the WHERE clause. Dapper maps the aliased columns Percentile, Links
 * and Urls onto IncomingLinkPercentileItem.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public class InternalFollowIncomingLinkUrlPercentileQuery : ISavedDatabaseQuery<List<IncomingLinkPercentileItem>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;

        public InternalFollowIncomingLinkUrlPercentileQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        /// <summary>
        /// Leaves both numbers at zero, so neither the template filter nor the segment filter is
        /// added.
        /// </summary>
        public InternalFollowIncomingLinkUrlPercentileQuery()
        {

        }

        public List<IncomingLinkPercentileItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var query = @"SELECT InternalFollowedInlinkUrlPercentile as Percentile, InternalFollowedInlinkUrlCount as Links, COUNT(0) as Urls
                        FROM UrlResource
                        WHERE UrlType = @UrlType AND InternalFollowedInlinkUrlCount > 0
                        ";
            // Zero means no template filter; any other value restricts rows to that template.
            if (_templateNumber != 0)
            {
                query += " AND TemplateNumber = @TemplateNumber ";
            }
            
            var segmentIdFilter = string.Empty;
            if (_segmentId != 0)
            {
                // The id is wrapped in commas for LIKE, e.g. segment 7 gives "%,7,%". This matches
                // only where ",7," appears in Segments, so a value such as ",17," does not match.
                segmentIdFilter = $"%,{_segmentId},%";
                query += " AND Segments LIKE @SegmentId ";
            }
            
            query += @"GROUP BY InternalFollowedInlinkUrlPercentile
                     ORDER BY InternalFollowedInlinkUrlPercentile";

            return connection.Query<IncomingLinkPercentileItem>(
                query, 
                new
                {
                    UrlType = UrlType.Internal,
                    TemplateNumber = _templateNumber,
                    SegmentId = segmentIdFilter
                },
                transaction: transaction).AsList();
        }
    }
}
