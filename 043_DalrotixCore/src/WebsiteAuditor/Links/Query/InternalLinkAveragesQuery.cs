/*
 * For each crawl depth from 0 to 10, returns the minimum, maximum and median internal followed
 * inlink URL count of URLs that have at least one such inlink, optionally limited to one template,
 * one segment or both. Only Depth, Min, Max and Median are selected, so the other fields of
 * InternalInlinkDepthAverageItem keep their default values after mapping.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Dapper;
using Dalrotix.Core.Content;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    class InternalLinkAveragesQuery : ISavedDatabaseQuery<List<InternalInlinkDepthAverageItem>>, ISavedSegmentDatabaseQuery<List<InternalInlinkDepthAverageItem>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;

        public InternalLinkAveragesQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public InternalLinkAveragesQuery()
        {
        }

        public List<InternalInlinkDepthAverageItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            string query = @"SELECT
                        u.Depth,
                        MIN(u.InternalFollowedInlinkUrlCount) Min,
                        MAX(u.InternalFollowedInlinkUrlCount) Max,
                        Median(u.InternalFollowedInlinkUrlCount) Median
                        FROM UrlResource u
                        WHERE u.InternalFollowedInlinkUrlCount > 0 AND u.Depth < 11 AND u.Depth IS NOT NULL
                        ";

            if (_templateNumber != 0)
            {
                query += " AND TemplateNumber = @TemplateNumber ";
            }
            var segmentId = string.Empty;
            if (_segmentId != 0)
            {
                // Segment 7 becomes "%,7,%", which matches ",7," inside Segments.
                segmentId = $"%,{_segmentId},%";
                query += " AND Segments LIKE @SegmentId ";
            }

            // Filters are appended before GROUP BY, so any new condition must also be added ahead
            // of this line.
            query += " GROUP BY u.Depth ORDER BY u.Depth";

            return connection.Query<InternalInlinkDepthAverageItem>(query, new { UrlType = UrlType.Internal, ContentType = ContentType.HTML, TemplateNumber = _templateNumber, SegmentId = segmentId}, transaction).ToList();
        }
    }

    class InternalInlinkDepthAverageItem
    {
        public int Depth { get; set; }
        public decimal Min { get; set; }
        public decimal Average { get; set; }
        public decimal Max { get; set; }
        public decimal Median { get; set; }
        public decimal LowerQuartile { get; set; }
        public decimal UpperQuartile { get; set; }
        public int Outliners { get; set; }
    }
}
