/*
 * Identifies a migration by tag, module name and numeric timestamp.
 */
namespace Dalrotix.Core.Data.Migsharp;

public interface IMigrationMetadata
{
	string Tag { get; }
	string ModuleName { get; }
	long Timestamp { get; }
}
