/*
 * Fetches up to pageSize Search Console keyword rows for one URL hash. Rows are ranked by best
 * (lowest) position first and, at equal positions, by most clicks. Execute maps each row onto
 * GoogleSearchConsoleData through Dapper.
 */
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Keywords.Queries;

public sealed class GoogleSearchConsoleUrlKeywordsQuery : IDatabaseQuery<List<GoogleSearchConsoleData>>
{
	private readonly long _urlHash;
	private readonly int _pageSize;

	public GoogleSearchConsoleUrlKeywordsQuery(long urlHash, int pageSize)
	{
		_urlHash = urlHash;
		_pageSize = pageSize;
	}

	public List<GoogleSearchConsoleData> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Example: rows at position 1 with 5 clicks, position 1 with 9 clicks and position 3 come
		// back in the order 1/9, 1/5, 3.
		var sql = @"SELECT UrlHash, Clicks, Impressions, Ctr, Position, Keyword, Branded
                                 FROM GoogleSearchConsoleData
                                 WHERE UrlHash = @UrlHash
                                 ORDER BY Position, Clicks DESC
                                 LIMIT @PageSize";

		return connection.Query<GoogleSearchConsoleData>(sql, new
		{
			UrlHash = _urlHash,
			PageSize = _pageSize
		}, transaction).AsList();
	}
}
