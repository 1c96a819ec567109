/*
 * Uses CreateTableMigrationsBase with CustomDictionary in the Main module; neither PreUp nor
 * PostUp adds anything.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.SpellCheck;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Mirgation202112028144444133 : CreateTableMigrationsBase<CustomDictionary>
{
	internal override void PreUp(IDatabase db)
	{ }

	internal override void PostUp(IDatabase db)
	{ }
}
