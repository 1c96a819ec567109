/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with PageSpeedData;
 * both hooks are empty overrides and run nothing.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor.PageSpeed;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201811226442238321 : CreateTableMigrationsBase<PageSpeedData>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
