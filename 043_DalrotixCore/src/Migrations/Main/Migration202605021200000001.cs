/*
 * Creates four OAuth tables for the cloud API and their indexes, each statement guarded by IF NOT
 * EXISTS, so rerunning Up leaves existing tables and indexes as they are, even if their shape
 * differs. The primary keys are the hash columns CodeHash, TokenHash and DeviceCodeHash, or
 * TokenFamilyId for families. CloudOAuthRefreshToken refers to CloudOAuthTokenFamily only through
 * its TokenFamilyId text column, since no foreign key is declared. Timestamps are TEXT, so the
 * ExpiresAt indexes order rows by string comparison.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

/// <summary>
/// OAuth tables for the cloud API:
///   • CloudOAuthAuthorizationCode (authorization codes)
///   • CloudOAuthTokenFamily (refresh-token families)
///   • CloudOAuthRefreshToken (refresh tokens, each a member of a family)
///   • CloudOAuthDeviceCode (device authorizations)
/// </summary>
[MigrationExport(ModuleName = "Main")]
public class Migration202605021200000001 : IMigration
{
    /// <summary>
    /// Statements run in order, and each index statement follows its table because creating an
    /// index on a missing table fails.
    /// </summary>
    public void Up(IDatabase db)
    {
        // Authorization codes.
        db.Execute(@"CREATE TABLE IF NOT EXISTS CloudOAuthAuthorizationCode (
    CodeHash TEXT NOT NULL PRIMARY KEY,
    ClientId TEXT NOT NULL,
    RedirectUri TEXT NOT NULL,
    Subject TEXT NOT NULL,
    CloudLicenseUuid TEXT NOT NULL,
    Scopes TEXT NOT NULL,
    CodeChallenge TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    ExpiresAt TEXT NOT NULL,
    ConsumedAt TEXT NULL
);");
        // Indexes ExpiresAt so rows can be found by expiry time; with TEXT timestamps, range
        // comparisons are lexical.
        db.Execute("CREATE INDEX IF NOT EXISTS IX_CloudOAuthAuthorizationCode_ExpiresAt ON CloudOAuthAuthorizationCode (ExpiresAt);");

        // Token families.
        db.Execute(@"CREATE TABLE IF NOT EXISTS CloudOAuthTokenFamily (
    TokenFamilyId TEXT NOT NULL PRIMARY KEY,
    ClientId TEXT NOT NULL,
    Subject TEXT NOT NULL,
    CloudLicenseUuid TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    RevokedAt TEXT NULL
);");
        // Indexes ClientId then Subject, so lookups by client alone or by client and subject can
        // use it.
        db.Execute("CREATE INDEX IF NOT EXISTS IX_CloudOAuthTokenFamily_ClientId_Subject ON CloudOAuthTokenFamily (ClientId, Subject);");

        // Refresh tokens. Family member of CloudOAuthTokenFamily.
        db.Execute(@"CREATE TABLE IF NOT EXISTS CloudOAuthRefreshToken (
    TokenHash TEXT NOT NULL PRIMARY KEY,
    ClientId TEXT NOT NULL,
    Subject TEXT NOT NULL,
    CloudLicenseUuid TEXT NOT NULL,
    TokenFamilyId TEXT NOT NULL,
    Scopes TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    ExpiresAt TEXT NOT NULL,
    ConsumedAt TEXT NULL,
    RevokedAt TEXT NULL
);");
        // Indexes TokenFamilyId so all refresh tokens of one family can be found together.
        db.Execute("CREATE INDEX IF NOT EXISTS IX_CloudOAuthRefreshToken_TokenFamilyId ON CloudOAuthRefreshToken (TokenFamilyId);");
        db.Execute("CREATE INDEX IF NOT EXISTS IX_CloudOAuthRefreshToken_ClientId_Subject_ExpiresAt ON CloudOAuthRefreshToken (ClientId, Subject, ExpiresAt);");
        db.Execute("CREATE INDEX IF NOT EXISTS IX_CloudOAuthRefreshToken_ExpiresAt ON CloudOAuthRefreshToken (ExpiresAt);");

        // Device authorization (RFC 8628). Each row holds one device authorization.
        db.Execute(@"CREATE TABLE IF NOT EXISTS CloudOAuthDeviceCode (
    DeviceCodeHash TEXT NOT NULL PRIMARY KEY,
    UserCodeHash TEXT NOT NULL,
    ClientId TEXT NOT NULL,
    Scopes TEXT NOT NULL,
    Status TEXT NOT NULL,
    Subject TEXT NULL,
    CloudLicenseUuid TEXT NULL,
    CreatedAt TEXT NOT NULL,
    ExpiresAt TEXT NOT NULL,
    IntervalSeconds INTEGER NOT NULL,
    LastPolledAt TEXT NULL,
    ConsumedAt TEXT NULL
);");
        // Unique index, so inserting a second device code with the same UserCodeHash fails.
        db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS UX_CloudOAuthDeviceCode_UserCodeHash ON CloudOAuthDeviceCode (UserCodeHash);");
        db.Execute("CREATE INDEX IF NOT EXISTS IX_CloudOAuthDeviceCode_ExpiresAt ON CloudOAuthDeviceCode (ExpiresAt);");
    }
}
