/*
 * Export metadata that exposes only a read-only module name.
 */
namespace Dalrotix.Core.Data.Migsharp.Process;

public interface IAggregateMigrationExportMetadata
{
    string ModuleName { get; }
}
