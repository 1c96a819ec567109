/*
 * Serilog logger with runtime console and Loki level changes, global enrichment properties and
 * flushing.
 */
using Serilog;
using Serilog.Events;

namespace Dalrotix.Monitoring.Logging;

public interface ILokiLogger : ILogger
{
    void UpdateConsoleLogEventLevel(LogEventLevel level);
    void UpdateLokiLogEventLevel(LogEventLevel level);
    void AddGlobalEnrichProperty(string name, object value);
    void Flush();
}
