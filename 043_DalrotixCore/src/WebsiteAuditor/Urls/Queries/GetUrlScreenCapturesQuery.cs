/*
 * Loads the ChromeScreenCaptures record stored for a URL hash from its own table. It returns null
 * when no capture exists, and only the first row if several share the hash.
 */
using Dapper;
using Dalrotix.Core.Chrome;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public sealed class GetUrlScreenCapturesQuery : IDatabaseQuery<ChromeScreenCaptures>
{
	private readonly long _urlHash;

	public GetUrlScreenCapturesQuery(long urlHash)
	{
		_urlHash = urlHash;
	}

	public ChromeScreenCaptures Execute(IDbConnection connection, IDbTransaction transaction)
	{
		return connection.Query<ChromeScreenCaptures>(
			"SELECT * FROM ChromeScreenCaptures WHERE UrlHash = @UrlHash LIMIT 1",
			new { UrlHash = _urlHash },
			transaction)
			.FirstOrDefault();
	}
}
