/*
 * Creates the ApiKey table, one row per KeyId, and an index whose leading SubjectId column serves
 * lookups of a subject's keys together with RevokedAt.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Migration202606031200000001 : IMigration
{
	public void Up(IDatabase db)
	{
		db.Execute(@"CREATE TABLE IF NOT EXISTS ApiKey (
    KeyId TEXT NOT NULL PRIMARY KEY,
    SubjectId TEXT NOT NULL,
    Name TEXT NOT NULL,
    KeyType TEXT NOT NULL,
    SecretHash TEXT NOT NULL,
    EncryptedSecret TEXT NULL,
    Scopes TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    LastUsedAt TEXT NULL,
    RevokedAt TEXT NULL
);");
		db.Execute("CREATE INDEX IF NOT EXISTS IX_ApiKey_SubjectId_RevokedAt ON ApiKey (SubjectId, RevokedAt);");
	}
}
