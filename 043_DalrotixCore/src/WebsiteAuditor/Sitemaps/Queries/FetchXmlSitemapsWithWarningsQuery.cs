/*
 * Returns, ordered by sitemap URL, every sitemap that recorded a warning. Sitemaps that have an
 * error but no warning are not included.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;

public sealed class FetchXmlSitemapsWithWarningsQuery : IDatabaseQuery<List<XmlSitemap>>
{
	public List<XmlSitemap> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		const string SQL = @"SELECT * FROM XmlSitemap WHERE Warning IS NOT NULL ORDER BY SitemapUrl";

		return connection.Query<XmlSitemap>(SQL, transaction: transaction).AsList();
	}
}
