using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Migration202606021200000001 : IMigration
{
	public void Up(IDatabase db)
	{
		// Quota usage counter table — one row per subject and period, keyed by (SubjectId, PeriodStart).
		db.Execute(@"CREATE TABLE IF NOT EXISTS QuotaUsage (
    SubjectId TEXT NOT NULL,
    PeriodStart TEXT NOT NULL,
    Count INTEGER NOT NULL DEFAULT 0,
    UpdatedAt TEXT NOT NULL,
    PRIMARY KEY (SubjectId, PeriodStart)
);");
	}
}
