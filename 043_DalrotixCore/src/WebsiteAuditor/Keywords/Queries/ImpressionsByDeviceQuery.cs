/*
 * Totals Search Console impressions per device across URLs that have keywords and at least one
 * impression, with optional template and segment filters. Dapper maps each grouped row onto
 * DeviceData.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Keywords.Queries
{
    class ImpressionsByDeviceQuery : ISavedDatabaseQuery<List<ImpressionsByDeviceQuery.DeviceData>>, ISavedSegmentDatabaseQuery<List<ImpressionsByDeviceQuery.DeviceData>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;

        /// <summary>
        /// Zero for either argument disables that filter; for example, segment 4 becomes the LIKE
        /// pattern "%,4,%".
        /// </summary>
        public ImpressionsByDeviceQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public ImpressionsByDeviceQuery()
        {
        }

        public List<DeviceData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // A row whose URL has no UrlResource match drops out, because u.Keywords is then NULL
            // and fails the > 0 test.
            var q = @"SELECT gsc.Device, SUM(gsc.Impressions) as Impressions
                                 FROM GoogleSearchConsoleData gsc LEFT JOIN UrlResource u ON gsc.UrlHash = u.UrlHash
                                 WHERE u.Keywords > 0 AND gsc.Impressions > 0 ";

            if (_templateNumber != 0)
            {
                q += " AND TemplateNumber = @TemplateNumber ";
            }
            var templateSegment = string.Empty;
            if (_segmentId != 0)
            {
                templateSegment = $"%,{_segmentId},%";
                q += " AND Segments LIKE @SegmentId ";
            }

            // This fragment has no leading space, so it relies on the base query and each optional
            // filter ending with a space.
            q += "GROUP BY gsc.Device";

            return connection.Query<DeviceData>(q, new { TemplateNumber = _templateNumber, SegmentId = templateSegment }, transaction).ToList();
        }

        public class DeviceData
        {
            public string Device { get; set; }
            public int Impressions { get; set; }
        }
    }
}
