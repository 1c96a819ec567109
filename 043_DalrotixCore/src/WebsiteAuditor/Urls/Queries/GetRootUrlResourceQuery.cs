/*
 * Returns the UrlResource flagged IsRoot with the lowest Id, or null when no row carries the flag.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Queries;

public sealed class GetRootUrlResourceQuery : IDatabaseQuery<UrlResource>
{
	public UrlResource Execute(IDbConnection connection, IDbTransaction transaction)
	{
		return connection.Query<UrlResource>(
			"SELECT * FROM UrlResource WHERE IsRoot = 1 ORDER BY Id LIMIT 1",
			new { },
			transaction)
			.FirstOrDefault();
	}
}
