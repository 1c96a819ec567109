/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with HtmlTemplate;
 * PreUp and PostUp are empty overrides.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.HtmlTemplates;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202009016442238322 : CreateTableMigrationsBase<HtmlTemplate>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
