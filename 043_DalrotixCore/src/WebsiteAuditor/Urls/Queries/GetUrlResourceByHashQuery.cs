/*
 * Looks up a single UrlResource by its UrlHash. It returns the first matching row, or null when
 * the hash is unknown, so callers must handle null.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public sealed class GetUrlResourceByHashQuery : IDatabaseQuery<UrlResource>
{
	private readonly long _urlHash;

	public GetUrlResourceByHashQuery(long urlHash)
	{
		_urlHash = urlHash;
	}

	public UrlResource Execute(IDbConnection connection, IDbTransaction transaction)
	{
		return connection.Query<UrlResource>(
			"SELECT * FROM UrlResource WHERE UrlHash = @UrlHash LIMIT 1",
			new { UrlHash = _urlHash },
			transaction)
			.FirstOrDefault();
	}
}
