/*
 * Pairs a module name with a long timestamp for aggregate migration metadata.
 */
namespace Dalrotix.Core.Data.Migsharp.Core;

public interface IAggregateMigrationMetadata
{
    string ModuleName { get; }

    long Timestamp { get; }
}
