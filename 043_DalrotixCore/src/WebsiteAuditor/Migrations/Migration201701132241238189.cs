/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * GoogleSearchConsoleData; both hooks are empty overrides, so the base class alone decides what
 * runs.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Google.GoogleSearchConsole;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201701132241238189 : CreateTableMigrationsBase<GoogleSearchConsoleData>	// 201701132241238189 = 2017-01-13 22:41:23.8189000
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{

		}
	}
}
