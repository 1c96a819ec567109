/*
 * Seeds Settings through CreateTableMigrationsBase: PreUp does nothing, and PostUp inserts exactly
 * one row whose MachineId is NULL.
 */
using Dalrotix.Configuration;
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main", Tag = "Create Settings Table")]
public class Migration635869422141616726 : CreateTableMigrationsBase<Settings>
{
	internal override void PreUp(IDatabase db)
	{ }

	internal override void PostUp(IDatabase db)
	{
		db.Execute("INSERT INTO Settings (MachineId) VALUES (NULL)");
	}
}
