/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with CookieInfo;
 * PreUp and PostUp are empty, so nothing runs beyond the base.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor.Cookies;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201804134441238320 : CreateTableMigrationsBase<CookieInfo>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{

		}
	}
}
