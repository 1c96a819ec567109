/*
 * Registers a Serilog logger built by the caller as a singleton. The provider variant also sends
 * Microsoft.Extensions.Logging output to it, and both return the same logger.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Monitoring.Logging;

public static class DependencyInjection
{
    public static TLogger AddLogger<TLogger>(this IServiceCollection services, TLogger logger) where TLogger : class, ILogger
    {
        services.AddSingleton(_ => logger);
        return logger;
    }

    public static ILogger AddLoggerAsProvider<TLogger>(this IServiceCollection services, TLogger logger) where TLogger : class, ILogger
    {
        // Make this logger resolvable as Serilog's ILogger as well.
        services.AddSingleton<ILogger, TLogger>(_ => logger);

        services.AddLogging(loggingBuilder =>
        {
            // ClearProviders drops any providers added earlier, so logs go only to Serilog.
            // dispose: false leaves disposing the logger to whoever created it.
            loggingBuilder.ClearProviders().AddSerilog(logger, dispose: false);
        });

        return logger;
    }
}
