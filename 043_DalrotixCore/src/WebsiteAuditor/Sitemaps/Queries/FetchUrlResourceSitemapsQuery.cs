/*
 * Returns the sitemaps that list the given URL hash, found by joining sitemap URL rows to their
 * sitemap. A sitemap that lists the URL twice is returned twice.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Queries;

public sealed class FetchUrlResourceSitemapsQuery : IDatabaseQuery<IEnumerable<XmlSitemap>>
{
	private readonly long _urlHash;

	public FetchUrlResourceSitemapsQuery(long urlHash)
	{
		_urlHash = urlHash;
	}

	public IEnumerable<XmlSitemap> Execute(IDbConnection connection, IDbTransaction transaction)
	{
		const string SQL = @"SELECT xs.*
                                 FROM XmlSitemap xs
                                 JOIN XmlSitemapUrl xsu ON xs.SitemapUrlHash = xsu.SitemapUrlHash
                                 WHERE xsu.UrlHash = @UrlHash";

		var parameters = new
		{
			UrlHash = _urlHash,
		};

		return connection.Query<XmlSitemap>(SQL, parameters);
	}
}
