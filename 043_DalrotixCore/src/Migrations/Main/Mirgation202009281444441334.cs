/*
 * Uses CreateTableMigrationsBase with UserAgent in the Main module; PreUp and PostUp add no
 * further steps.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.UserAgents;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Mirgation202009281444441334 : CreateTableMigrationsBase<UserAgent>
{
	internal override void PreUp(IDatabase db)
	{ }

	internal override void PostUp(IDatabase db)
	{ }
}
