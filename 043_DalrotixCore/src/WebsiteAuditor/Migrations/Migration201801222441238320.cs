/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with ParsedScript;
 * both hooks are empty and add no statements.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201801222441238320 : CreateTableMigrationsBase<ParsedScript>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{

		}

	}
}
