/*
 * Averages internal followed and nofollowed inlink counts per depth, over URLs that have a depth
 * and at least one such inlink, with optional template and segment filters. SQL returns one row
 * per depth in ascending order. The C# loop then keeps the first ten rows, each rounded up, and
 * folds any rows after them into one extra entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public class InternalInlinkUrlAggregateQuery : ISavedDatabaseQuery<List<InlinkUrlAggregateItem>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;

        public InternalInlinkUrlAggregateQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public InternalInlinkUrlAggregateQuery()
        {

        }

        public List<InlinkUrlAggregateItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var query = @"SELECT
                        Depth,
                        AVG(InternalFollowedInlinkUrlCount) as Followed,
                        AVG(InternalNofollowedInlinkUrlCount) as Nofollowed
                        FROM UrlResource
                        WHERE (InternalFollowedInlinkUrlCount > 0 OR InternalNofollowedInlinkUrlCount > 0) AND Depth IS NOT NULL
                        ";
            if (_templateNumber != 0)
            {
                query += " AND TemplateNumber = @TemplateNumber ";
            }

            var segmentIdFilter = string.Empty;
            if (_segmentId != 0)
            {
                // Wrapping the id in commas, e.g. "%,3,%", matches the id only as a whole entry
                // between commas.
                segmentIdFilter = $"%,{_segmentId},%";
                query += " AND Segments LIKE @SegmentId ";
            }

            query += @"GROUP BY Depth
                     ORDER BY Depth";

            var data = connection.Query<InlinkUrlAggregateItem>(
                query,
                new
                {
                    TemplateNumber = _templateNumber,
                    SegmentId = segmentIdFilter
                }, transaction: transaction).AsList();

            var result = new List<InlinkUrlAggregateItem>();

            decimal followed = 0;
            decimal nofollowed = 0;

            for (int i = 0; i < data.Count; i++)
            {
                var item = data[i];
                // The cut is by row position, not by depth value. For example, rows for depths 0
                // to 12 keep depths 0 to 9 and merge depths 10, 11 and 12.
                if (i < 10)
                {
                    result.Add(new InlinkUrlAggregateItem()
                    {
                        Depth = item.Depth,
                        Followed = Math.Ceiling(item.Followed),
                        Nofollowed = Math.Ceiling(item.Nofollowed),
                    });
                    continue;
                }

                // The later rows' averages are summed, not averaged again. For example, 2.5 and
                // 3.1 give 5.6, which is then rounded up to 6.
                followed += item.Followed;
                nofollowed += item.Nofollowed;

            }

            // The merged entry is added only when a later row contributed a positive value. With
            // ten rows or fewer, the result has no extra entry.
            if (followed > 0 || nofollowed > 0)
            {
                result.Add(new InlinkUrlAggregateItem()
                {
                    Depth = 11,
                    Followed = Math.Ceiling(followed),
                    Nofollowed = Math.Ceiling(nofollowed),
                });
            }
            
            return result;
        }
    }
}
