/*
 * Fills keyword, impression, click and ranking-URL totals on the shared _statistics object by
 * running one scalar SQL query per figure against the given connection.
 */
using System.Data;
using Dapper;
using Serilog;
using Dalrotix.WebsiteAuditor.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Queries
{
	public sealed partial class HintStatisticsQuery : IDatabaseQuery<HintStatisticsQueryResults>
	{
		#region KEYWORD RANKINGS

		private void KeywordTotals(IDbConnection connection)
		{
			// Counts joined rows, not distinct URLs, so a URL with several matching
			// GoogleSearchConsoleData rows is counted once per match.
			this._statistics.TotalKeywords = connection.ExecuteScalar<int>(sql: @"SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0");
			// The Branded = 1 filter drops URLs with no console row.
			this._statistics.TotalBrandedKeywords = connection.ExecuteScalar<int>(sql: @"SELECT COUNT(0) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash WHERE u.Keywords > 0 AND gsc.Branded = 1");
			this._statistics.TotalImpressions = connection.ExecuteScalar<int>(sql: @"SELECT SUM(Impressions) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash");
			this._statistics.TotalClicks = connection.ExecuteScalar<int>(sql: @"SELECT SUM(Clicks) FROM UrlResource u LEFT JOIN GoogleSearchConsoleData gsc ON gsc.UrlHash = u.UrlHash");

			// Reads the TotalClicks column stored on UrlResource itself, not the joined console
			// Clicks.
			this._statistics.TotalRankingUrls = connection.ExecuteScalar<int>(sql: @"SELECT COUNT(0) FROM UrlResource WHERE TotalClicks > 0");
		}

		#endregion

	}
}
