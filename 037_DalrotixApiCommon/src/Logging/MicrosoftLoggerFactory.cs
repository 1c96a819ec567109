using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace Dalrotix.Api.Common.Logging;

/// <summary>
/// Provides extension methods for creating Microsoft.Extensions.Logging.ILogger instances from Serilog loggers.
/// </summary>
/// <remarks>These extension methods enable seamless integration between Serilog and Microsoft's logging
/// abstractions, allowing applications to use Serilog as the underlying logging provider while exposing standard
/// ILogger instances to application code. This approach is useful when working with APIs or components that expect
/// ILogger but you want to leverage Serilog's features and configuration.</remarks>
public static class MicrosoftLoggerFactory {
    /// <summary>
    /// Creates an ILogger instance with the specified category name for logging operations using the provided Serilog logger.
    /// </summary>
    /// <param name="logger">The Serilog ILogger instance to use as the underlying logging provider. Cannot be null.</param>
    /// <param name="name">The category name to associate with the created logger. This is typically used to identify the source of log messages.</param>
    /// <returns>An ILogger that writes log events to the specified Serilog logger, using the provided category name.</returns>
    public static Microsoft.Extensions.Logging.ILogger CreateLogger(this Serilog.ILogger logger, string name) {
        // dispose is false, so the factory never disposes the passed Serilog logger; no provider
        // collection is passed, so only that logger receives events.
        var loggerFactory = new Serilog.Extensions.Logging.SerilogLoggerFactory(logger, false, null);

        // The category name is used as given; an empty name still yields a logger.
        return loggerFactory.CreateLogger(name);
    }

    /// <summary>
    /// Creates an ILogger instance for the specified type using the provided Serilog logger factory.
    /// </summary>
    /// <typeparam name="T">The type for which to create the ILogger instance. Typically represents the class or component that will log messages.</typeparam>
    /// <param name="logger">The Serilog ILogger factory used to create the Microsoft.Extensions.Logging.ILogger. Cannot be null.</param>
    /// <returns>An ILogger instance associated with the specified type T, configured to use Serilog for logging output.</returns>
    public static Microsoft.Extensions.Logging.ILogger CreateLogger<T>(this Serilog.ILogger logger) {
        // Each call builds a new LoggerFactory that is never disposed; the category is the full
        // name of T.
        return new LoggerFactory()
            .AddSerilog(logger)
            .CreateLogger<T>();
    }
}
