/*
 * Creates an AuthAuditLog table for authentication events and an ApiUsageHourly counter table in
 * the Audit module, each with indexes. Every statement uses IF NOT EXISTS, so running Up again on
 * a database that already has them changes nothing.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Audit;

[MigrationExport(ModuleName = nameof(Audit))]
public class Migration202606041200000001 : IMigration
{
    public void Up(IDatabase db)
    {
        // Times are stored as TEXT, and the indexes on OccurredAtUtc and SubjectId serve lookups
        // by time and by subject.
        db.Execute("""
            CREATE TABLE IF NOT EXISTS AuthAuditLog (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Kind TEXT NOT NULL,
                SubjectId TEXT NULL,
                CredentialId TEXT NULL,
                Transport TEXT NOT NULL,
                Target TEXT NOT NULL,
                ErrorCode TEXT NULL,
                IpAddress TEXT NULL,
                UserAgent TEXT NULL,
                OccurredAtUtc TEXT NOT NULL
            );
            """);

        db.Execute("CREATE INDEX IF NOT EXISTS IX_AuthAuditLog_OccurredAtUtc ON AuthAuditLog (OccurredAtUtc);");
        db.Execute("CREATE INDEX IF NOT EXISTS IX_AuthAuditLog_SubjectId ON AuthAuditLog (SubjectId);");

        // The composite key allows one counter row per subject, month and category, so inserting
        // the same triple twice fails.
        db.Execute("""
            CREATE TABLE IF NOT EXISTS ApiUsageHourly (
                SubjectId TEXT NOT NULL,
                PeriodMonth TEXT NOT NULL,
                Category TEXT NOT NULL,
                Count INTEGER NOT NULL,
                WarningSentAt TEXT NULL,
                PRIMARY KEY (SubjectId, PeriodMonth, Category)
            );
            """);

        db.Execute("CREATE INDEX IF NOT EXISTS IX_ApiUsageHourly_PeriodMonth ON ApiUsageHourly (PeriodMonth);");
    }
}
