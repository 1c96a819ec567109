/*
 * Describes one step: its module, direction, default-schema choice and migrations.
 */
namespace Dalrotix.Core.Data.Migsharp;

public interface IMigrationStepMetadata
{
	string ModuleName { get; }
	MigrationDirection Direction { get; }
	bool UseModuleNameAsDefaultSchema { get; }
	IEnumerable<IMigrationMetadata> Migrations { get; }
}
