/*
 * Lists executed migrations; Update takes a step's metadata together with the caller's connection,
 * transaction and command executor.
 */
using System.Collections.Generic;
using System.Data;

namespace Dalrotix.Core.Data.Migsharp.Process;

public interface IVersioning
{
    IEnumerable<IMigrationMetadata> ExecutedMigrations { get; }

    void Update(IMigrationStepMetadata metadata, IDbConnection connection, IDbTransaction transaction, IDbCommandExecutor commandExecutor);
}
