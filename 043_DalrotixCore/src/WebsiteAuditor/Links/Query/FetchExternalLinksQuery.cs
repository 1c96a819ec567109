/*
 * Returns one page of UrlResource rows of the external type, ordered by two inlink counts, highest
 * first.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public sealed class FetchExternalLinksQuery : IDatabaseQuery<List<UrlResource>>
{
	private readonly int _pageNumber;
	private readonly int _pageSize;

	public FetchExternalLinksQuery(int pageNumber = 1, int pageSize = 100)
	{
		_pageNumber = pageNumber;
		_pageSize = pageSize;
	}

	public List<UrlResource> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		var offset = string.Empty;

		// Pages start at 1 and the first page gets no OFFSET; page 2 with size 100 skips 100 rows.
		if (_pageNumber > 1)
		{
			var number = ((_pageNumber - 1) * _pageSize);
			offset = $"OFFSET {number}";
		}

		// InternalFollowedInlinkUrlCount orders rows that share the same
		// InternalFollowInlinkCount.
		var sql = $@"SELECT *
                         FROM UrlResource
                         WHERE UrlType = @UrlType
                         ORDER BY InternalFollowInlinkCount DESC, InternalFollowedInlinkUrlCount DESC
                         LIMIT {_pageSize}
                         {offset}";

		return connection.Query<UrlResource>(sql, new { UrlType = UrlType.External }, transaction).AsList();
	}
}
