/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with GaUrlData; its
 * PreUp and PostUp hooks are empty, so it adds nothing to what the base class does.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Google.GoogleAnalytics;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201610162005091870 : CreateTableMigrationsBase<GaUrlData> // 201610162005091870 = 2016-10-16 20:05:09.1870000
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{

		}
	}
}
