/*
 * Pairs a source name with the minimum level to log for it.
 */
namespace Dalrotix.Logging;

using Serilog.Events;

public record LoggerLevelOverride(string Source, LogEventLevel MinimumLevel);
