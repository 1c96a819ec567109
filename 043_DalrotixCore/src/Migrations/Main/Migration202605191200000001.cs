/*
 * Creates three tables for customer projects and audits, with their indexes, all guarded by IF NOT
 * EXISTS, so a repeated run leaves existing tables and indexes as they are.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Migration202605191200000001 : IMigration
{
	public void Up(IDatabase db)
	{
		// The key is scoped to a license: the same IdempotencyKey may appear under different
		// CloudLicenseUuid values but only once within one.
		db.Execute(@"CREATE TABLE IF NOT EXISTS CustomerProjectIdempotency (
    CloudLicenseUuid TEXT NOT NULL,
    IdempotencyKey TEXT NOT NULL,
    ProjectId TEXT NOT NULL,
    ExpiresAt TEXT NOT NULL,
    PRIMARY KEY (CloudLicenseUuid, IdempotencyKey)
);");
		db.Execute("CREATE INDEX IF NOT EXISTS IX_CustomerProjectIdempotency_ExpiresAt ON CustomerProjectIdempotency (ExpiresAt);");

		db.Execute(@"CREATE TABLE IF NOT EXISTS CustomerAudit (
    Id TEXT NOT NULL PRIMARY KEY,
    ProjectId TEXT NOT NULL,
    CloudLicenseUuid TEXT NOT NULL,
    Status TEXT NOT NULL,
    Trigger TEXT NOT NULL,
    SettingsJson TEXT NOT NULL,
    ProgressJson TEXT NOT NULL,
    ResultsSummaryJson TEXT NULL,
    CreatedAtLocal TEXT NOT NULL,
    StartedAtLocal TEXT NULL,
    CompletedAtLocal TEXT NULL,
    InternalWebsiteAuditId INTEGER NOT NULL,
    InternalWebsiteAuditCrawlId INTEGER NOT NULL,
    ProcessDatabasePath TEXT NULL
);");
		// This column order lets the index serve lookups by license alone or by license and
		// project, with rows in CreatedAtLocal order.
		db.Execute("CREATE INDEX IF NOT EXISTS IX_CustomerAudit_CloudLicenseUuid_ProjectId_CreatedAtLocal ON CustomerAudit (CloudLicenseUuid, ProjectId, CreatedAtLocal);");
		db.Execute("CREATE INDEX IF NOT EXISTS IX_CustomerAudit_CloudLicenseUuid_Status ON CustomerAudit (CloudLicenseUuid, Status);");

		// Here the key also includes ProjectId, so one IdempotencyKey can be reused across
		// projects of the same license without conflict.
		db.Execute(@"CREATE TABLE IF NOT EXISTS CustomerAuditIdempotency (
    CloudLicenseUuid TEXT NOT NULL,
    ProjectId TEXT NOT NULL,
    IdempotencyKey TEXT NOT NULL,
    AuditId TEXT NOT NULL,
    ExpiresAt TEXT NOT NULL,
    PRIMARY KEY (CloudLicenseUuid, ProjectId, IdempotencyKey)
);");
		db.Execute("CREATE INDEX IF NOT EXISTS IX_CustomerAuditIdempotency_ExpiresAt ON CustomerAuditIdempotency (ExpiresAt);");
	}
}
