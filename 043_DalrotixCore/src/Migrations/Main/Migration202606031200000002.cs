/*
 * Creates five OAuth storage tables with their indexes; every statement uses IF NOT EXISTS, so a
 * table that already exists keeps its columns and is not altered. Most tables require only Id,
 * while every OAuthKey column is NOT NULL. Another migration in this module creates the same
 * OAuthKey table and index, and these guards let both run in either order without error.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Migration202606031200000002 : IMigration
{
	public void Up(IDatabase db)
	{
		// OAuth application, scope, authorization, token and key tables.
		db.Execute(@"CREATE TABLE IF NOT EXISTS OAuthApplication (
    Id TEXT NOT NULL PRIMARY KEY,
    ClientId TEXT NULL,
    ClientSecret TEXT NULL,
    ClientType TEXT NULL,
    ApplicationType TEXT NULL,
    ConsentType TEXT NULL,
    DisplayName TEXT NULL,
    DisplayNames TEXT NULL,
    Permissions TEXT NULL,
    PostLogoutRedirectUris TEXT NULL,
    RedirectUris TEXT NULL,
    Requirements TEXT NULL,
    Settings TEXT NULL,
    Properties TEXT NULL,
    JsonWebKeySet TEXT NULL
);");
		// SQLite treats NULLs as distinct in a UNIQUE index, so many applications may lack a
		// ClientId, but any ClientId that is set must be unique.
		db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS UX_OAuthApplication_ClientId ON OAuthApplication (ClientId);");
		db.Execute(@"CREATE TABLE IF NOT EXISTS OAuthScope (
    Id TEXT NOT NULL PRIMARY KEY,
    Name TEXT NULL,
    DisplayName TEXT NULL,
    DisplayNames TEXT NULL,
    Description TEXT NULL,
    Descriptions TEXT NULL,
    Resources TEXT NULL,
    Properties TEXT NULL
);");
		db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS UX_OAuthScope_Name ON OAuthScope (Name);");
		db.Execute(@"CREATE TABLE IF NOT EXISTS OAuthAuthorization (
    Id TEXT NOT NULL PRIMARY KEY,
    ApplicationId TEXT NULL,
    Subject TEXT NULL,
    Status TEXT NULL,
    Type TEXT NULL,
    Scopes TEXT NULL,
    Properties TEXT NULL,
    CreationDate TEXT NULL
);");
		db.Execute("CREATE INDEX IF NOT EXISTS IX_OAuthAuthorization_AppId ON OAuthAuthorization (ApplicationId);");
		db.Execute("CREATE INDEX IF NOT EXISTS IX_OAuthAuthorization_Subject ON OAuthAuthorization (Subject);");
		db.Execute(@"CREATE TABLE IF NOT EXISTS OAuthToken (
    Id TEXT NOT NULL PRIMARY KEY,
    ApplicationId TEXT NULL,
    AuthorizationId TEXT NULL,
    Subject TEXT NULL,
    Status TEXT NULL,
    Type TEXT NULL,
    ReferenceId TEXT NULL,
    Payload TEXT NULL,
    Properties TEXT NULL,
    CreationDate TEXT NULL,
    ExpirationDate TEXT NULL,
    RedemptionDate TEXT NULL
);");
		db.Execute("CREATE INDEX IF NOT EXISTS IX_OAuthToken_AppId ON OAuthToken (ApplicationId);");
		db.Execute("CREATE INDEX IF NOT EXISTS IX_OAuthToken_AuthId ON OAuthToken (AuthorizationId);");
		db.Execute("CREATE INDEX IF NOT EXISTS IX_OAuthToken_Subject ON OAuthToken (Subject);");
		// The same NULL rule applies: any number of tokens may lack a ReferenceId, but two tokens
		// cannot share one non-NULL ReferenceId.
		db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS UX_OAuthToken_ReferenceId ON OAuthToken (ReferenceId);");
		db.Execute("CREATE INDEX IF NOT EXISTS IX_OAuthToken_ExpirationDate ON OAuthToken (ExpirationDate);");
		db.Execute(@"CREATE TABLE IF NOT EXISTS OAuthKey (
    Id TEXT NOT NULL PRIMARY KEY,
    Use TEXT NOT NULL,
    PrivateKeyPem TEXT NOT NULL,
    CreatedAtUtc TEXT NOT NULL
);");
		// Because Use is NOT NULL, this index limits the table to one key per Use value.
		db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS UX_OAuthKey_Use ON OAuthKey (Use);");
	}
}
