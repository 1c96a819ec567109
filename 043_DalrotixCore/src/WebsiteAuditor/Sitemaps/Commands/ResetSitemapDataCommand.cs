/*
 * Empties the sitemap table and the sitemap URL table inside the caller's transaction, keeping
 * both tables in place.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Sitemaps.Commands;

public sealed class ResetSitemapDataCommand : DatabaseCommandBase
{
	public ResetSitemapDataCommand()
	{
	}

	public override void Execute(IDbConnection connection, IDbTransaction transaction)
	{
		connection.Execute("DELETE FROM XmlSitemap", transaction: transaction);
		connection.Execute("DELETE FROM XmlSitemapUrl", transaction: transaction);
	}
}
