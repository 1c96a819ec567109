/*
 * Counts the links marked external (IsInternal = 0), grouped by IsNofollow, labelling the group
 * where it equals 1 as Nofollow and the rest as Follow; a group with no links yields no row.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query;

public class ExternalFollowNofollowAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
{
	public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		string sql = @"SELECT CASE WHEN IsNofollow = 1 THEN 'Nofollow' ELSE 'Follow' END as Name, COUNT(0) as Count FROM Link WHERE IsInternal = 0 GROUP BY IsNofollow";

		return connection.Query<PropertyCountItem>(sql, new { UrlType = UrlType.External }, transaction).AsList();
    }
}
