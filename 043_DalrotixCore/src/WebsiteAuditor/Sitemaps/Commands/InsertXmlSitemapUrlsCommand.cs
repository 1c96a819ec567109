/*
 * Bulk-inserts a list of extracted sitemap URLs as one SQL statement, run on the caller's
 * connection and inside the caller's transaction.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Common.Data;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Commands;

public sealed class InsertXmlSitemapUrlsCommand : DatabaseCommandBase
{
	readonly List<ExtractedXmlSitemapUrl> _xmlSitemapUrls;

	public InsertXmlSitemapUrlsCommand(long websiteAuditCrawlId, List<ExtractedXmlSitemapUrl> xmlSitemapUrls)
	{
		_xmlSitemapUrls = xmlSitemapUrls;
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		// The builder puts all the row values into the SQL string itself, so Execute gets no
		// parameter object.
		var sql = SqliteSqlBuilder.BulkInsert<XmlSitemapUrl>(_xmlSitemapUrls);
		connection.Execute(sql, transaction: transaction);
	}
}
