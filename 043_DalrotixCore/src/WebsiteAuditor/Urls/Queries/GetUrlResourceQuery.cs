/*
 * Fetches the UrlResource row with the given Id, or null if absent. LIMIT 1 together with
 * FirstOrDefault means at most one row is ever materialised.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public sealed class GetUrlResourceQuery : IDatabaseQuery<UrlResource>
{
	private readonly long _id;

	public GetUrlResourceQuery(long id)
	{
		_id = id;
	}

	public UrlResource Execute(IDbConnection connection, IDbTransaction transaction)
	{
		return connection.Query<UrlResource>(
			"SELECT * FROM UrlResource WHERE Id = @Id LIMIT 1",
			new { Id = _id },
			transaction)
			.FirstOrDefault();
	}
}
