/*
 * Uses CreateTableMigrationsBase with WebsiteAuditCrawl in the Main module; both PreUp and PostUp
 * are empty.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Mirgation635870011120701457 : CreateTableMigrationsBase<WebsiteAuditCrawl>
{
	internal override void PreUp(IDatabase db)
	{ }

	internal override void PostUp(IDatabase db)
	{ }
}
