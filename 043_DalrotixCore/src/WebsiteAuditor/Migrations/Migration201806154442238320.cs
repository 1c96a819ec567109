/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * UrlWappalyzerApplication; both hooks are empty, so the base class alone acts.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.Wappalyzer;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201806154442238320 : CreateTableMigrationsBase<UrlWappalyzerApplication>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
