/*
 * Gives connections and provider factories for a ConnectionInfo, and lets a caller supply its own
 * connection through UseCustomConnection.
 */
using System.Data;
using System.Data.Common;

namespace Dalrotix.Core.Data.Migsharp.Process;

public interface IDbConnectionFactory
{
    IDbConnection OpenConnection(ConnectionInfo connectionInfo);

    DbProviderFactory GetDbProviderFactory(ConnectionInfo connectionInfo);

    void UseCustomConnection(IDbConnection connection);
}
