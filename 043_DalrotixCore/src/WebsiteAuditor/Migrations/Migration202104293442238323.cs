/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with RobotsTxt; its
 * two hooks are empty, adding no statements.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.Robots;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202104293442238323 : CreateTableMigrationsBase<RobotsTxt>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
