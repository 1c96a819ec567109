using Dalrotix.Core.Data.Migsharp.Process;

namespace Dalrotix.Core.Data.Migsharp;

/// <summary>
/// Marks a class as a migration of a module; the Migrator picks up every marked IMigration whose
/// ModuleName is the module it migrates.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class MigrationExportAttribute : Attribute, IMigrationExportMetadata
{
	public string Tag { get; set; } = string.Empty;

	public string ModuleName { get; set; } = string.Empty;

	public bool UseModuleNameAsDefaultSchema { get; set; }
}
