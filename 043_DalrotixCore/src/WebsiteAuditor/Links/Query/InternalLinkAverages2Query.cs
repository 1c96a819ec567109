/*
 * Computes per-depth statistics of internal follow inlink counts over a crawl's URLs. It can
 * narrow the set to one template and one segment, builds the SQL text conditionally, and runs it
 * through Dapper.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    internal class InternalLinkAverages2Query : ISavedDatabaseQuery<List<InternalInlinkDepthAverageItem>>, ISavedSegmentDatabaseQuery<List<InternalInlinkDepthAverageItem>>
    {
        /// <summary>
        /// Zero means "no filter" for either field, and the parameterless constructor leaves both
        /// at 0.
        /// </summary>
        private readonly int _templateNumber;
        private readonly int _segmentId;

        public InternalLinkAverages2Query(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }
        public InternalLinkAverages2Query()
        {
        }

        public List<InternalInlinkDepthAverageItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Rows with no internal follow inlinks, a null depth, or a depth of 11 or more are
            // dropped before grouping. Each returned item is therefore one depth below 11 that has
            // at least one such URL.
            var sql = @"SELECT
                        u.Depth,
                        MIN(u.InternalFollowInlinkCount) Min,
                        AVG(u.InternalFollowInlinkCount) Average,
                        MAX(u.InternalFollowInlinkCount) Max,
                        Median(u.InternalFollowInlinkCount) Median,
                        LowerQuartile(u.InternalFollowInlinkCount) LowerQuartile,
                        UpperQuartile(u.InternalFollowInlinkCount) UpperQuartile
                        FROM UrlResource u
                        WHERE u.InternalFollowInlinkCount > 0 AND u.Depth < 11 AND u.Depth IS NOT NULL
                        ";

            if (_templateNumber != 0)
            {
                sql += " AND TemplateNumber = @TemplateNumber ";
            }

            var searchTerm = string.Empty;

            if (_segmentId != 0)
            {
                // Segments is matched as a comma-wrapped list. For example, segment 5 gives %,5,%,
                // which matches ",3,5,8," but not ",15,". An id stored first or last matches only
                // if the list has commas around it.
                searchTerm = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // Appended last so the optional AND clauses stay inside the WHERE clause, ahead of
            // GROUP BY.
            sql += "GROUP BY u.Depth ORDER BY u.Depth";

            // SegmentId is always bound, holding an empty string when the SQL contains no segment
            // filter.
            var rows = Dapper.SqlMapper.Query<InternalInlinkDepthAverageItem>(connection, sql,
                new
                {
                    TemplateNumber = _templateNumber,
                    SegmentId = searchTerm,
                },
                transaction);

            return rows.ToList();

        }
    }
}
