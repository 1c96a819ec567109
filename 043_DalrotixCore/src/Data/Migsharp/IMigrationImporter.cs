using Dalrotix.Core.Data.Migsharp.Process;

namespace Dalrotix.Core.Data.Migsharp;

/// <summary>
/// Both collections come back through out parameters from a single call.
/// </summary>
public interface IMigrationImporter
{
	/// <summary>
	/// Imports all migrations and aggregate migrations.
	/// </summary>
	void ImportAll(out IReadOnlyCollection<ImportedMigration> migrations, out IReadOnlyCollection<ImportedAggregateMigration> aggregateMigrations);
}
