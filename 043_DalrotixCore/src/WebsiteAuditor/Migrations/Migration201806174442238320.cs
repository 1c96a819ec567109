/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * ChromeScreenCaptures; both hooks are empty and add nothing.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.Chrome;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201806174442238320 : CreateTableMigrationsBase<ChromeScreenCaptures>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}

	}
}
