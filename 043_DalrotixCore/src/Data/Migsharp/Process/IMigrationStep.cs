/*
 * A migration reporter that also executes, given runtime configuration and versioning.
 */
namespace Dalrotix.Core.Data.Migsharp.Process;

public interface IMigrationStep : IMigrationReporter
{
    IMigrationStepMetadata Metadata { get; }

    void Execute(IRuntimeConfiguration configuration, IVersioning versioning);
}
