/*
 * Shared SourceContext property name; LogTransport has only Otlp, valued 1.
 */
namespace Dalrotix.Monitoring.Logging;

public static class LoggingConstants
{
    public const string LoggerSourceContext = "SourceContext";
}

public enum LogTransport
{
    Otlp = 1,
}
