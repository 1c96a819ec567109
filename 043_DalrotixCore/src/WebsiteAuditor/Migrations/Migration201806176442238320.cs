/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with HtmlData.Html;
 * PreUp and PostUp are empty, adding no statements.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor.HtmlData;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration201806176442238320 : CreateTableMigrationsBase<HtmlData.Html>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
