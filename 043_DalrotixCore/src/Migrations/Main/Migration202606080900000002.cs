using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

/// <summary>
/// Adds a CreatedAt column to the OAuthApplication table. Nullable — existing rows
/// will have NULL here.
/// </summary>
[MigrationExport(ModuleName = "Main")]
public class Migration202606080900000002 : IMigration
{
	public void Up(IDatabase db)
	{
		// Not guarded by a column check; running this against a table that already has CreatedAt
		// fails.
		db.Execute("ALTER TABLE OAuthApplication ADD COLUMN CreatedAt TEXT NULL;");
	}
}
