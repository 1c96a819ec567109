/*
 * Returns, ordered by sitemap URL, every sitemap whose status code is not 200 or which has an
 * error. A NULL status with no error matches neither test and is left out.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;

public sealed class FetchNonSuccessfulXmlSitemapsQuery : IDatabaseQuery<List<XmlSitemap>>
{
	public List<XmlSitemap> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		const string SQL = @"SELECT * FROM XmlSitemap WHERE StatusCode <> 200 OR Error IS NOT NULL ORDER BY SitemapUrl";

		return connection.Query<XmlSitemap>(SQL, transaction: transaction).AsList();
	}
}
