/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with GaSpeedData;
 * PreUp and PostUp are empty overrides, so the base class does all the work.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Google.GoogleAnalytics;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201711112241238319 : CreateTableMigrationsBase<GaSpeedData> // 201711112241238319 = 2017-11-11 22:41:23.8319000
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{

		}
	}
}
