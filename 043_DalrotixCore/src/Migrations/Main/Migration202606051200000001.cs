using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

/// <summary>
/// Creates the OAuthKey table. Kept separate from 202606031200000002 so that databases which already applied
/// that migration (before OAuthKey was added to its Up method) still receive OAuthKey on the next startup.
/// </summary>
[MigrationExport(ModuleName = "Main")]
public class Migration202606051200000001 : IMigration
{
	public void Up(IDatabase db)
	{
		// IF NOT EXISTS makes this a no-op on databases whose earlier migration already created
		// the table.
		db.Execute(@"CREATE TABLE IF NOT EXISTS OAuthKey (
    Id TEXT NOT NULL PRIMARY KEY,
    Use TEXT NOT NULL,
    PrivateKeyPem TEXT NOT NULL,
    CreatedAtUtc TEXT NOT NULL
);");
		// Must match the index name used earlier so it is not created twice.
		db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS UX_OAuthKey_Use ON OAuthKey (Use);");
	}
}
