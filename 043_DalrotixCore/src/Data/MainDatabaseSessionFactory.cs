/*
 * Builds MainDatabaseSession instances for the main data directory, taking the directory,
 * connection string builder and logger from the static service provider and shared logger when the
 * caller does not supply them.
 */
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Core.IO;
using Dalrotix.Core.Logging;

namespace Dalrotix.Core.Data;

public static class MainDatabaseSessionFactory
{
    /// <summary>
    /// Resolves both services with GetRequiredService, which throws if either is not registered,
    /// then delegates to the explicit overload.
    /// </summary>
    public static MainDatabaseSession CreateWriteableSession()
    {
        var storage = StaticServiceProvider.ServiceCollection.GetRequiredService<IDataDirectories>();
        
        var connectionStringBuilder = StaticServiceProvider.ServiceCollection.GetRequiredService<IConnectionStringBuilder>();
        var logger = LoggerInstance.Logger;
        
        return CreateWriteableSession(storage, connectionStringBuilder, logger);
    }

    public static MainDatabaseSession CreateWriteableSession(IDataDirectories dataDirectories, IConnectionStringBuilder connectionStringBuilder, ILogger logger)
    {
        return new MainDatabaseSession(logger, dataDirectories.DataDirectory, connectionStringBuilder);
    }

    /// <summary>
    /// Differs from the writeable path only by passing no builder, so the constructor falls back to
    /// the builder on StaticServiceProvider.Common and still opens its writer connection.
    /// </summary>
    public static MainDatabaseSession CreateReadonlySession()
    {
        var storage = StaticServiceProvider.ServiceCollection.GetRequiredService<IDataDirectories>();
        
        var logger = LoggerInstance.Logger;
        return new MainDatabaseSession(logger, storage.DataDirectory);
    }
}
