using Serilog.Events;

namespace Dalrotix.Monitoring.Logging;

/// Serilog-specific extension methods for Loki logger management.
public static class LoggerExtensions
{
    internal const LogEventLevel DefaultLogEventLevel = LogEventLevel.Information;

    /// Updates the log event levels on the Loki and console sinks.
    public static void UpdateLogLevels(this ILokiLogger logger, LogEventLevel? logLevel)
    {
        try
        {
            // A null level falls back to Information.
            var logEventLevel = logLevel ?? DefaultLogEventLevel;

            logger.UpdateLokiLogEventLevel(logEventLevel);
            logger.UpdateConsoleLogEventLevel(logEventLevel);

            // Written at Warning, so the change stays visible at any new level up to Warning.
            logger.Warning("Log level updated to {LogLevel}", logEventLevel);
        }
        catch (Exception ex)
        {
            // Reports the requested level, or the default when none was given.
            logger.Error(ex, "Failed to update log level to {LogLevel}", logLevel ?? DefaultLogEventLevel);
        }
    }
}
