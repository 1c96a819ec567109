using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Hints.Queries
{
    internal partial class HintStatisticsQuery4 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
    {
        /// <summary>
        /// Fills the search totals on the shared _statistics object, one field per query, overall
        /// and then per device. Queries run one after another on the same connection. If a query
        /// throws, the fields set before it stay filled and the later ones keep their previous
        /// values.
        /// </summary>
        private async Task KeywordTotals(IDbConnection connection)
        {
            HintStatistics statistics = this._statistics;
            // Counts joined rows, not distinct URLs. A URL with three matching
            // GoogleSearchConsoleData rows adds 3, and a URL with no match still adds 1 because
            // the LEFT JOIN keeps it with NULL columns.
            int num = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics.TotalKeywords = num;
            HintStatistics statistics1 = this._statistics;
            // The test on gsc.Branded drops URLs without a search-console row, since their Branded
            // is NULL. That makes the join act like an inner join here, so this count can be lower
            // than TotalKeywords even before branding is considered.
            int num1 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Branded = 1", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics1.TotalBrandedKeywords = num1;
            HintStatistics statistics2 = this._statistics;
            // No WHERE clause, so URLs without search-console data are joined in with NULL
            // Impressions, and SUM skips them. When no row has a value at all, SUM returns NULL
            // rather than 0.
            int num2 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics2.TotalImpressions = num2;
            HintStatistics statistics3 = this._statistics;
            int num3 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics3.TotalClicks = num3;
            HintStatistics statistics4 = this._statistics;
            // Reads only UrlResource, with no join, so each URL is counted at most once. This
            // differs from the keyword counts above, which count joined rows.
            int num4 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource WHERE TotalClicks > 0", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics4.TotalRankingUrls = num4;
            HintStatistics statistics5 = this._statistics;
            // As with the branded count, the filter on gsc.Device removes URLs that have no
            // search-console row. The device name must match the stored text exactly, because
            // SQLite's "=" compares case-sensitively by default.
            int num5 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Desktop'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics5.TotalDesktopKeywords = num5;
            HintStatistics statistics6 = this._statistics;
            int num6 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Desktop' AND gsc.Branded = 1", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics6.TotalDesktopBrandedKeywords = num6;
            HintStatistics statistics7 = this._statistics;
            // The device filter limits the sum to matching gsc rows. For example, rows for one URL
            // with Desktop 10 and Mobile 5 impressions add 10 here, while the overall total above
            // adds 15.
            int num7 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Desktop'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics7.TotalDesktopImpressions = num7;
            HintStatistics statistics8 = this._statistics;
            int num8 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Desktop'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics8.TotalDesktopClicks = num8;
            HintStatistics statistics9 = this._statistics;
            // Uses the per-device click column stored on UrlResource rather than the joined gsc
            // rows. It therefore does not depend on the Device text matching.
            int num9 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource WHERE DesktopClicks > 0", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics9.TotalDesktopRankingUrls = num9;
            HintStatistics statistics10 = this._statistics;
            // Same pattern as the Desktop block, with 'Mobile' in place of 'Desktop'. Keep the
            // four device blocks in step when changing any one of them.
            int num10 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Mobile'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics10.TotalMobileKeywords = num10;
            HintStatistics statistics11 = this._statistics;
            int num11 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Mobile' AND gsc.Branded = 1", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics11.TotalMobileBrandedKeywords = num11;
            HintStatistics statistics12 = this._statistics;
            int num12 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Mobile'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics12.TotalMobileImpressions = num12;
            HintStatistics statistics13 = this._statistics;
            int num13 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Mobile'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics13.TotalMobileClicks = num13;
            HintStatistics statistics14 = this._statistics;
            int num14 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource WHERE MobileClicks > 0", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics14.TotalMobileRankingUrls = num14;
            HintStatistics statistics15 = this._statistics;
            // Same pattern as the Desktop block, with 'Tablet'. Overall totals are not recomputed
            // from the device figures, so rows whose Device is none of the three names appear only
            // in the overall totals.
            int num15 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Tablet'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics15.TotalTabletKeywords = num15;
            HintStatistics statistics16 = this._statistics;
            int num16 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Tablet' AND gsc.Branded = 1", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics16.TotalTabletBrandedKeywords = num16;
            HintStatistics statistics17 = this._statistics;
            int num17 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Tablet'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics17.TotalTabletImpressions = num17;
            HintStatistics statistics18 = this._statistics;
            int num18 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Tablet'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics18.TotalTabletClicks = num18;
            HintStatistics statistics19 = this._statistics;
            int num19 = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource WHERE TabletClicks > 0", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            statistics19.TotalTabletRankingUrls = num19;
        }
    }
}
