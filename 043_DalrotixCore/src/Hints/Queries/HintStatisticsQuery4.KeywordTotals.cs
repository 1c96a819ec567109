/*
 * Fills twenty totals on the shared _statistics object by running one scalar SQL query at a time
 * over a single connection, each awaited before the next starts. The queries fall into four
 * groups: one across all devices and one each for Desktop, Mobile and Tablet. Each group sets a
 * keyword count, a branded keyword count, summed impressions, summed clicks and a count of URLs
 * with clicks. Only _statistics is written, so the caller must have created it before this method
 * runs.
 */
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
        /// Runs the queries in a fixed order with no transaction, so each total reflects the table
        /// contents at the moment its own query runs.
        /// </summary>
        private async Task KeywordTotals(IDbConnection connection)
        {
            // The null and empty arguments mean no parameters, no transaction, the default timeout
            // and the default command type, so the SQL runs as plain text. COUNT(0) counts joined
            // rows, so a URL with three matching GoogleSearchConsoleData rows adds three to the
            // total.
            this._statistics.TotalKeywords = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            // Because the filter tests gsc.Branded, URLs with no matching GoogleSearchConsoleData
            // row have NULL there and drop out, even though the join is LEFT.
            this._statistics.TotalBrandedKeywords = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Branded = 1", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            // Unfiltered, so URLs without console data still join but add only NULL, which SUM
            // ignores. If no row has a value, SUM yields NULL, and Dapper turns that into 0 for an
            // int.
            this._statistics.TotalImpressions = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            this._statistics.TotalClicks = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            // Reads only UrlResource and its own TotalClicks column, so this count can differ from
            // the clicks summed from the joined table.
            this._statistics.TotalRankingUrls = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource WHERE TotalClicks > 0", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            // The Device filter keeps only rows whose console data says 'Desktop', so URLs with no
            // console data are excluded.
            this._statistics.TotalDesktopKeywords = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Desktop'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            this._statistics.TotalDesktopBrandedKeywords = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Desktop' AND gsc.Branded = 1", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            // Sums only Desktop rows. For example, joined Impressions of 40 on Desktop and 60 on
            // Mobile give 40 here and 100 in the unfiltered total.
            this._statistics.TotalDesktopImpressions = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Desktop'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            this._statistics.TotalDesktopClicks = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Desktop'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            // Like the overall ranking count, this reads the per-URL DesktopClicks column rather
            // than the console table.
            this._statistics.TotalDesktopRankingUrls = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource WHERE DesktopClicks > 0", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            // The Mobile group follows the same five-query pattern as Desktop, with 'Mobile' in
            // every device filter and MobileClicks for the ranking count.
            this._statistics.TotalMobileKeywords = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Mobile'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            this._statistics.TotalMobileBrandedKeywords = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Mobile' AND gsc.Branded = 1", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            this._statistics.TotalMobileImpressions = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Mobile'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            this._statistics.TotalMobileClicks = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Mobile'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            this._statistics.TotalMobileRankingUrls = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource WHERE MobileClicks > 0", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            // The Tablet group repeats the pattern with 'Tablet' and TabletClicks.
            this._statistics.TotalTabletKeywords = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Tablet'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            this._statistics.TotalTabletBrandedKeywords = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Tablet' AND gsc.Branded = 1", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            this._statistics.TotalTabletImpressions = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Tablet'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            this._statistics.TotalTabletClicks = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Tablet'", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
            // This is the last assignment, so all twenty fields are set only after every earlier
            // query has finished without throwing.
            this._statistics.TotalTabletRankingUrls = await SqlMapper.ExecuteScalarAsync<int>(connection, "SELECT COUNT(0) FROM UrlResource WHERE TabletClicks > 0", null, null, new int?(), new CommandType?()).ConfigureAwait(false);
        }
    }
}
