/*
 * Fetches one URL's Search Console keyword rows for a single device, best-ranked first, capped at
 * a page size. The three subclasses only fix the device string passed to the shared base, so all
 * the query logic lives in GoogleSearchConsoleUrlKeywordsByDeviceQuery.Execute.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.Google.GoogleSearchConsole;

namespace Dalrotix.Core.WebsiteAuditor.Keywords.Queries
{
    class GoogleSearchConsoleUrlKeywordsByMobileQuery : GoogleSearchConsoleUrlKeywordsByDeviceQuery
    {
        public GoogleSearchConsoleUrlKeywordsByMobileQuery(long urlHash, int pageSize) : base(urlHash, "Mobile", pageSize)
        {
        }
    }

    class GoogleSearchConsoleUrlKeywordsByTabletQuery : GoogleSearchConsoleUrlKeywordsByDeviceQuery
    {
        public GoogleSearchConsoleUrlKeywordsByTabletQuery(long urlHash, int pageSize) : base(urlHash, "Tablet", pageSize)
        {
        }
    }

    class GoogleSearchConsoleUrlKeywordsByDesktopQuery : GoogleSearchConsoleUrlKeywordsByDeviceQuery
    {
        public GoogleSearchConsoleUrlKeywordsByDesktopQuery(long urlHash, int pageSize) : base(urlHash, "Desktop", pageSize)
        {
        }
    }

    /// <summary>
    /// Device is compared by exact string equality, so the value must match how Device is stored,
    /// as the "Mobile", "Tablet" and "Desktop" literals passed by the subclasses do.
    /// </summary>
    class GoogleSearchConsoleUrlKeywordsByDeviceQuery : IDatabaseQuery<List<GoogleSearchConsoleData>>
    {
        private readonly long _urlHash;
        private readonly string _device;
        private readonly int _pageSize;

        public GoogleSearchConsoleUrlKeywordsByDeviceQuery(long urlHash, string device, int pageSize)
        {
            _urlHash = urlHash;
            _device = device;
            _pageSize = pageSize;
        }

        public List<GoogleSearchConsoleData> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Rows sort by Position ascending, and rows tied on position put the higher click
            // count first. LIMIT keeps at most pageSize rows, so a page size of 10 returns the ten
            // best-ranked keywords.
            return connection.Query<GoogleSearchConsoleData>(@"SELECT UrlHash, Clicks, Impressions, Ctr, Position, Device, Keyword, Branded 
                                 FROM GoogleSearchConsoleData 
                                 WHERE UrlHash = @UrlHash AND Device = @Device
                                 ORDER BY Position, Clicks DESC
                                 LIMIT @PageSize",
                                 new { UrlHash = _urlHash, Device = _device, PageSize = _pageSize }, transaction).ToList();
        }
    }

}
