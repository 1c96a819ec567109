/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * HistoricalHintData; both hooks are left empty, so no statements run beyond the base class.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201710112241238319 : CreateTableMigrationsBase<HistoricalHintData> // 201710112241238319 = 2017-10-11 22:41:23.8319000
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{

		}
	}

}
