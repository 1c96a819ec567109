/*
 * Exposes step metadata and builds a report from a migration context.
 */
namespace Dalrotix.Core.Data.Migsharp.Process;

public interface IMigrationReporter
{
    IMigrationStepMetadata StepMetadata { get; }
    IMigrationReport Report(IMigrationContext context);
}
