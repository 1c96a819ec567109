/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with UrlLostAndFound;
 * both hooks are empty, so nothing runs beyond the base.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202303242334422383 : CreateTableMigrationsBase<UrlLostAndFound>  // 202303242334422383 = 2023-03-24 23:34:42
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}

}
