/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * SavedHtmlTemplateQuery; both hooks are empty and add nothing.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202012183442238323 : CreateTableMigrationsBase<SavedHtmlTemplateQuery>
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
