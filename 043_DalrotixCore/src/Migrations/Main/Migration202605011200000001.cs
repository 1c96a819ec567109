using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

/// <summary>
/// CloudApiKey table for hashed cloud API-key storage.
/// </summary>
[MigrationExport(ModuleName = "Main")]
public class Migration202605011200000001 : IMigration
{
    /// <summary>
    /// IF NOT EXISTS on every statement lets Up run again on a database that already has the table
    /// or indexes without failing.
    /// </summary>
    public void Up(IDatabase db)
    {
        // Each row holds one cloud API key.
        db.Execute(@"CREATE TABLE IF NOT EXISTS CloudApiKey (
    Id TEXT NOT NULL PRIMARY KEY,
    Name TEXT NOT NULL,
    Prefix TEXT NOT NULL,
    Hash TEXT NOT NULL,
    Scopes TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    ExpiresAt TEXT NULL,
    LastUsedAt TEXT NULL,
    RevokedAt TEXT NULL,
    CloudLicenseUuid TEXT NOT NULL
);");

        // Lookups go by prefix and filter on RevokedAt, so this index covers finding a live key
        // from its prefix.
        db.Execute("CREATE INDEX IF NOT EXISTS IX_CloudApiKey_Prefix_RevokedAt ON CloudApiKey (Prefix, RevokedAt);");

        // One (license, prefix) pair is unique.
        db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS UX_CloudApiKey_CloudLicenseUuid_Prefix ON CloudApiKey (CloudLicenseUuid, Prefix);");
    }
}
