/*
 * Totals Search Console clicks per device across URLs that have keywords, optionally narrowed to
 * one template, one segment or both. The SQL is built from a fixed base plus optional filters,
 * then Dapper maps each grouped row onto DeviceData.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Keywords.Queries
{
    class ClicksByDeviceQuery : ISavedDatabaseQuery<List<ClicksByDeviceQuery.DeviceData>>, ISavedSegmentDatabaseQuery<List<ClicksByDeviceQuery.DeviceData>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;

        /// <summary>
        /// A value of 0 for either argument turns that filter off. The parameterless constructor
        /// leaves both fields at 0, so that form totals every qualifying row.
        /// </summary>
        public ClicksByDeviceQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public ClicksByDeviceQuery()
        {
        }

        public List<DeviceData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var q = @"SELECT gsc.Device, SUM(gsc.Clicks) as Clicks
                                 FROM GoogleSearchConsoleData gsc LEFT JOIN UrlResource u ON gsc.UrlHash = u.UrlHash
                                 WHERE u.Keywords > 0 AND gsc.Clicks > 0 ";

            if (_templateNumber != 0)
            {
                q += " AND TemplateNumber = @TemplateNumber ";
            }
            var templateSegment = string.Empty;
            if (_segmentId != 0)
            {
                // For segment 7 the pattern is "%,7,%". It matches a Segments value such as
                // ",3,7,12," but not ",17,".
                templateSegment = $"%,{_segmentId},%";
                q += " AND Segments LIKE @SegmentId ";
            }

            q += @" GROUP BY gsc.Device";

            return connection.Query<DeviceData>(q, new { TemplateNumber = _templateNumber, SegmentId = templateSegment }, transaction).ToList();
        }

        public class DeviceData
        {
            public string Device { get; set; }
            public int Clicks { get; set; }
        }
    }
}
