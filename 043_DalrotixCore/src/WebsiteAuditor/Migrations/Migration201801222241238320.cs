/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * ParsedStyleSheet; its two hooks are empty, so it runs nothing of its own.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201801222241238320 : CreateTableMigrationsBase<ParsedStyleSheet> // 201801222241238320 = 2018-01-22 22:41:23.8320000
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{

		}
	}
}
