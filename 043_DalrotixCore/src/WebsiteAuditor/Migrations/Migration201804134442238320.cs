/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with UrlCookieInfo;
 * its hooks are empty and add no statements of their own.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor.Cookies;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201804134442238320 : CreateTableMigrationsBase<UrlCookieInfo>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
