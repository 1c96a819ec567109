/*
 * Builds a tree of successfully fetched sitemaps. It loads the top-level sitemaps, whose parent
 * hash is 0 or NULL, with index sitemaps first. It then recursively attaches the successful
 * children of each index sitemap.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;

public class FetchSuccessfulXmlSitemapsQuery : ISavedDatabaseQuery<List<XmlSitemap>>
{
	public List<XmlSitemap> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// Get only the top-level sitemaps
		const string SQL = @"SELECT * FROM XmlSitemap WHERE (ParentSitemapUrlHash = 0 OR ParentSitemapUrlHash IS NULL) AND StatusCode == 200 AND Error IS NULL ORDER BY IsIndex DESC, SitemapUrl";

		var result = connection.Query<XmlSitemap>(SQL, transaction: transaction).AsList();

		AddChildren(connection, transaction, result);

		return result;
	}

	/// <summary>
	/// Runs one query for each index sitemap at each level. Non-index sitemaps get no
	/// ChildrenXmlSitemaps assigned. A child that fails the status or error test is dropped
	/// together with everything below it.
	/// </summary>
	static void AddChildren(IDbConnection connection, IDbTransaction transaction, List<XmlSitemap> sitemaps)
	{
		if (!sitemaps.HasItems())
		{
			return;
		}

		const string SQL = @"SELECT * FROM XmlSitemap WHERE ParentSitemapUrlHash = @ParentSitemapUrlHash AND StatusCode == 200 AND Error IS NULL";

		foreach (var sitemap in sitemaps)
		{
			if (!sitemap.IsIndex)
			{
				continue;
			}

			var parameters = new
			{
				ParentSitemapUrlHash = sitemap.SitemapUrlHash,
			};

			sitemap.ChildrenXmlSitemaps = connection.Query<XmlSitemap>(SQL, parameters, transaction: transaction).AsList();

			AddChildren(connection, transaction, sitemap.ChildrenXmlSitemaps);
		}
	}
}
