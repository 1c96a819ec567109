/*
 * Marks crawled URLs as found in a sitemap and records the sitemap's hash, matching UrlResource
 * rows by UrlHash.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Commands;

public sealed class UpdateUrlResourcesFoundInXmlSitemapCommand : DatabaseCommandBase
{
	readonly IEnumerable<IXmlSitemapUrlResource> _urls;

	public UpdateUrlResourcesFoundInXmlSitemapCommand(IEnumerable<IXmlSitemapUrlResource> urls)
	{
		_urls = urls;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		const string SQL_UPDATE_QUERY = @"UPDATE UrlResource SET FoundInSitemap = 1, SitemapUrlHash = @SitemapUrlHash WHERE UrlHash = @UrlHash";

		// Dapper runs the update once for each item. If a URL appears under several sitemaps, it
		// keeps the hash of the last item processed.
		connection.Execute(SQL_UPDATE_QUERY, _urls, transaction);
	}
}
