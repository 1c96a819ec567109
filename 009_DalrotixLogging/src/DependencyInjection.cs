/*
 * Clears the logging providers registered so far, then adds the Serilog provider from
 * AddDalrotixLogger, using the given logger or Serilog's global logger when none is passed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Logging;

public static class DependencyInjection
{
    public static IServiceCollection AddLogging(this IServiceCollection services, ILogger? logger = null)
    {
        services.AddLogging(config =>
        {
            config.ClearProviders();
            config.AddDalrotixLogger(logger);
        });

        return services;
    }
}
