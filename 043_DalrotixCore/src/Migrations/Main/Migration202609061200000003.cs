using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

/// <summary>
/// Adds the OperationTelemetryAttempt table, which records each numbered attempt of a run;
/// an attempt number is unique within its run.
/// </summary>
[MigrationExport(ModuleName = "Main")]
public sealed class Migration202609061200000003 : IMigration
{
	public void Up(IDatabase db)
	{
		// RunId follows the same 32-hex, non-zero rule as the context table but has no foreign
		// key, so attempts may exist without a matching context row. Attempt numbers start at 1.
		db.Execute(@"CREATE TABLE IF NOT EXISTS OperationTelemetryAttempt (
    AttemptId TEXT NOT NULL PRIMARY KEY CHECK(length(AttemptId) = 32 AND AttemptId NOT GLOB '*[^0-9a-f]*' AND AttemptId <> '00000000000000000000000000000000'),
    RunId TEXT NOT NULL CHECK(length(RunId) = 32 AND RunId NOT GLOB '*[^0-9a-f]*' AND RunId <> '00000000000000000000000000000000'),
    AttemptNumber INTEGER NOT NULL CHECK(AttemptNumber > 0),
    StartedAtUnixMilliseconds INTEGER NOT NULL CHECK(StartedAtUnixMilliseconds BETWEEN 1 AND 253402300799999),
    UNIQUE(RunId, AttemptNumber)
);");
	}
}
