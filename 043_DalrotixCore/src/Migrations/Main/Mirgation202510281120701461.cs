/*
 * Uses CreateTableMigrationsBase with HintIndex in the Main module; PreUp and PostUp add no
 * further steps.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Hints.Analysis;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Mirgation202510281120701461 : CreateTableMigrationsBase<HintIndex>
{
	internal override void PreUp(IDatabase db)
	{ }

	internal override void PostUp(IDatabase db)
	{ }
}
