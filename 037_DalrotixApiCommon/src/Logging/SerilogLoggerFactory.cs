using Serilog;
using Serilog.Exceptions;

namespace Dalrotix.Api.Common.Logging;

/// <summary>
/// Provides a static method for creating a configured Serilog logger instance.
/// </summary>
/// <remarks>This factory is typically used at application startup to initialize a logger with default
/// configuration. The returned logger is thread-safe and suitable for assignment to Log.Logger.</remarks>
public static class SerilogLoggerFactory {
    /// <summary>
    /// Builds a new, independent logger on every call; callers own it and should keep one per
    /// process.
    /// </summary>
    public static Serilog.ILogger CreateDefaultLogger() {
        // Verbose is the floor; the overrides raise it per source prefix, the longest matching
        // prefix winning, so Microsoft.EntityFrameworkCore logs Error and above while other
        // Microsoft sources log Information.
        return new LoggerConfiguration()
            .MinimumLevel.Is(Serilog.Events.LogEventLevel.Verbose)
            .MinimumLevel.Override("Quartz", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Information)
            .MinimumLevel.Override("Microsoft.EntityFrameworkCore", Serilog.Events.LogEventLevel.Error)
            .MinimumLevel.Override("Microsoft.AspNetCore", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .Enrich.WithExceptionDetails()
            .Enrich.FromLogContext()
            .CreateLogger();
    }
}
