/*
 * Counts the rows in the sitemap URL table through ExecuteScalarSafe, with no parameters, inside
 * the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;

public sealed class GetXmlSitemapUrlCountQuery : IDatabaseQuery<int>
{
	public int Execute(IDbConnection connection, IDbTransaction transaction)
	{
		return connection.ExecuteScalarSafe<int>("SELECT COUNT(0) FROM XmlSitemapUrl", null, transaction);
	}
}
