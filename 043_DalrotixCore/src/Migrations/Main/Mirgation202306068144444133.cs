/*
 * Uses CreateTableMigrationsBase with WebsiteHtmlTemplate; PostUp's unique index allows one row
 * per Host and TemplateNumber pair and fails to build if duplicate pairs already exist.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.HtmlTemplates;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Mirgation202306068144444133 : CreateTableMigrationsBase<WebsiteHtmlTemplate>
{
	internal override void PreUp(IDatabase db)
	{ }

	internal override void PostUp(IDatabase db)
	{
		db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS index_WebsiteHtmlTemplate_Host_TemplateNumber on WebsiteHtmlTemplate (Host, TemplateNumber)");
	}
}
