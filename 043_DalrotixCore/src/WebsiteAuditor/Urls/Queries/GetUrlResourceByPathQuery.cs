/*
 * Finds a UrlResource whose Url column exactly equals the given string. Only the first matching
 * row is returned, and the result is null when nothing matches.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public sealed class GetUrlResourceByPathQuery : IDatabaseQuery<UrlResource>
{
	private readonly string _path;

	public GetUrlResourceByPathQuery(string path)
	{
		_path = path;
	}

	public UrlResource Execute(IDbConnection connection, IDbTransaction transaction)
	{
		return connection.Query<UrlResource>(
			"SELECT * FROM UrlResource WHERE Url = @Path LIMIT 1",
			new { Path = _path },
			transaction)
			.FirstOrDefault();
	}
}
