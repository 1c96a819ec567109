/*
 * Uses CreateTableMigrationsBase with GoogleAccount, tagged as creating the Account table; both
 * extra hooks are empty.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Google;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main", Tag = "Create Account Table")]
public class Migration635912520948961581 : CreateTableMigrationsBase<GoogleAccount>
{
	internal override void PreUp(IDatabase db)
	{ }

	internal override void PostUp(IDatabase db)
	{ }
}
