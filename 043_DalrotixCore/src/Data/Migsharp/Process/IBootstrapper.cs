/*
 * Declares Begin and End calls that share a connection and transaction, plus an IsContained check
 * on migration metadata.
 */
using System.Data;

namespace Dalrotix.Core.Data.Migsharp.Process;

public interface IBootstrapper
{
    void BeginBootstrapping(IDbConnection connection, IDbTransaction transaction);

    bool IsContained(IMigrationMetadata metadata);

    void EndBootstrapping(IDbConnection connection, IDbTransaction transaction);
}
