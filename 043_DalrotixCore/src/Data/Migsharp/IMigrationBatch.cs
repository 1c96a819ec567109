/*
 * Executable set of migration steps that raises events before and after each step and also exposes
 * UnidentifiedMigrations and an IsExecuted flag.
 */
using System.Collections.ObjectModel;

namespace Dalrotix.Core.Data.Migsharp;

public interface IMigrationBatch
{
    event EventHandler<MigrationEventArgs> StepExecuting;
    event EventHandler<MigrationEventArgs> StepExecuted;
    ReadOnlyCollection<IMigrationStepMetadata> Steps { get; }
    ReadOnlyCollection<IMigrationMetadata> UnidentifiedMigrations { get; }
    void Execute();
    bool IsExecuted { get; }
}
