/*
 * Fills the shared _statistics object with keyword, impression, click and ranking-URL totals by
 * running one scalar SQL query per figure on the given connection. The figures come in four groups
 * of five: all devices, then Desktop, Mobile and Tablet. Each group counts keyword rows and
 * branded keyword rows, sums impressions and clicks over UrlResource joined to
 * GoogleSearchConsoleData by UrlHash, and counts ranking URLs from a click column on UrlResource
 * alone.
 */
using System.Data;
using Dalrotix.Core.Data;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Hints.Queries
{
	internal partial class HintStatisticsQuery2 : AuditLoggerBase, IDatabaseQuery<HintStatistics>
	{
		/// <summary>
		/// Runs each query in turn on the caller's connection, and each result overwrites one
		/// _statistics field.
		/// </summary>
		private void KeywordTotals(IDbConnection connection)
		{
			// COUNT(0) counts joined rows, not distinct URLs. A URL with Keywords 3 and two
			// console rows counts 2 here. A URL with no console rows still counts 1, because the
			// LEFT JOIN keeps it.
			_statistics.TotalKeywords = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0");
			// The filter gsc.Branded = 1 rejects the NULLs that the LEFT JOIN gives to URLs with
			// no console rows, so only matched rows are counted.
			_statistics.TotalBrandedKeywords = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Branded = 1");
			_statistics.TotalImpressions = connection.ExecuteScalarSafeTimed<int>("SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash");
			_statistics.TotalClicks = connection.ExecuteScalarSafeTimed<int>("SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash");
			// Ranking URLs are counted from UrlResource's own TotalClicks column, without the
			// join, so each URL counts at most once.
			_statistics.TotalRankingUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE TotalClicks > 0");

			// The Device filter drops unmatched rows, so the LEFT JOIN acts like an inner join
			// here. In the example above, the URL with Desktop and Mobile rows counts 1 here.
			_statistics.TotalDesktopKeywords = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Desktop'");
			_statistics.TotalDesktopBrandedKeywords = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Desktop' AND gsc.Branded = 1");
			_statistics.TotalDesktopImpressions = connection.ExecuteScalarSafeTimed<int>("SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Desktop'");
			_statistics.TotalDesktopClicks = connection.ExecuteScalarSafeTimed<int>("SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Desktop'");
			_statistics.TotalDesktopRankingUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE DesktopClicks > 0");

			// The Mobile figures use the same five queries as the Desktop group, with only the
			// Device value changed.
			_statistics.TotalMobileKeywords = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Mobile'");
			_statistics.TotalMobileBrandedKeywords = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Mobile' AND gsc.Branded = 1");
			_statistics.TotalMobileImpressions = connection.ExecuteScalarSafeTimed<int>("SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Mobile'");
			_statistics.TotalMobileClicks = connection.ExecuteScalarSafeTimed<int>("SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Mobile'");
			_statistics.TotalMobileRankingUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE MobileClicks > 0");

			_statistics.TotalTabletKeywords = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Tablet'");
			_statistics.TotalTabletBrandedKeywords = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Device = 'Tablet' AND gsc.Branded = 1");
			_statistics.TotalTabletImpressions = connection.ExecuteScalarSafeTimed<int>("SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Tablet'");
			_statistics.TotalTabletClicks = connection.ExecuteScalarSafeTimed<int>("SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE gsc.Device = 'Tablet'");
			// The tablet ranking count reads the TabletClicks column. Each device group uses its
			// own click column.
			_statistics.TotalTabletRankingUrls = connection.ExecuteScalarSafeTimed<int>("SELECT COUNT(0) FROM UrlResource WHERE TabletClicks > 0");
		}

	}
}
