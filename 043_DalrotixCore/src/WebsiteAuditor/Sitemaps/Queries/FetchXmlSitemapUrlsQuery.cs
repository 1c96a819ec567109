/*
 * Loads every row of the sitemap table into a list in no set order; no rows of the sitemap URL
 * table are read.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;

public class FetchXmlSitemapUrlsQuery : ISavedDatabaseQuery<List<XmlSitemap>>
{
	public List<XmlSitemap> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		return connection.Query<XmlSitemap>("SELECT * FROM XmlSitemap", transaction: transaction).AsList();
	}
}
