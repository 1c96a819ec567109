using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Dalrotix.Api.Common.Logging;

/// <summary>
/// Provides extension methods for configuring Serilog logging within the application's service
/// collection.
/// </summary>
/// <remarks>These extensions simplify the integration of Serilog with Microsoft.Extensions.Logging and
/// dependency injection. Use these methods to register Serilog as the default logger and make it available
/// throughout the application.</remarks>
public static class SerilogExtensions {
    /// <summary>
    /// Configures Serilog as the global logging provider for the application and registers it for dependency injection.
    /// </summary>
    /// <remarks>This method initializes Serilog with default settings and makes it available as both a
    /// singleton logger and a logging config for dependency injection. Use this method during application startup to
    /// ensure consistent logging behavior across all application components.</remarks>
    /// <param name="services">The service collection to which Serilog logging services will be added. This collection is typically obtained
    /// from the application's startup configuration and represents the service container for dependency injection.</param>
    /// <returns>The configured Serilog logger instance that is being used by the application.</returns>
    public static Serilog.ILogger AddSerilogOptions(this IServiceCollection services) {
        // Replaces the global static logger; code that logs through Log before this call writes to
        // whatever logger was set before.
        Log.Logger = SerilogLoggerFactory.CreateDefaultLogger();

        // Registers the same instance handed to the global Log, so injected Serilog.ILogger and
        // static Log write to one pipeline.
        services.AddSingleton(Log.Logger); // allows for logger injection

        // Tell MS.Extensions.Logging to use Serilog for ILogger<T>
        services.AddLogging(
                loggingBuilder =>
            {
                // Binds the logging builder to the instance created above rather than reading
                // Log.Logger later, so a later reassignment of Log.Logger is not picked up here.
                loggingBuilder.AddSerilog(Log.Logger); // hooks Serilog into MS.Extensions.Logging
            }
            );

        // Returned so startup code can log before the service provider is built.
        return Log.Logger;
    }
}
