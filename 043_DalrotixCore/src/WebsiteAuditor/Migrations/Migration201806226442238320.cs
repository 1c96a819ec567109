/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * WebsiteAuditApplication; its hooks are empty, so only the base class acts.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.Wappalyzer;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201806226442238320 : CreateTableMigrationsBase<WebsiteAuditApplication>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
