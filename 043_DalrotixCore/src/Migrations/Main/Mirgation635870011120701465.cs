/*
 * Uses CreateTableMigrationsBase with ProjectTag; PostUp makes Name unique, and because the
 * statement has no IF NOT EXISTS, it needs the index to be absent and all Names to be distinct.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.WebsiteAuditor.Projects;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Mirgation635870011120701465 : CreateTableMigrationsBase<ProjectTag>
{
	internal override void PreUp(IDatabase db)
	{ }

	internal override void PostUp(IDatabase db)
	{
		db.Execute("CREATE UNIQUE INDEX idx_ProjectTag_Name ON ProjectTag(Name);");
	}
}
