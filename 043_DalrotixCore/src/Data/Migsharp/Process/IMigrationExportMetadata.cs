/*
 * Export metadata with a tag, a module name and a flag for using the module name as default
 * schema.
 */
namespace Dalrotix.Core.Data.Migsharp.Process;

public interface IMigrationExportMetadata
{
    string Tag { get; }

    string ModuleName { get; }

    bool UseModuleNameAsDefaultSchema { get; }
}
