/*
 * Uses CreateTableMigrationsBase with WebsiteAuditToDelete in the Main module and adds nothing in
 * either the PreUp or the PostUp hook.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.WebsiteAuditor.Deletion;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main", Tag = "Create WebsiteAuditToDelete Table")]
public class Migration635912520948961583 : CreateTableMigrationsBase<WebsiteAuditToDelete>
{
	internal override void PreUp(IDatabase db)
	{ }

	internal override void PostUp(IDatabase db)
	{ }
}
