/*
 * Builds Loki logging options for an application name, filling endpoint and credentials from fixed
 * constants.
 */
using Serilog;
using Serilog.Events;

namespace Dalrotix.Monitoring.Logging;

public sealed class LokiLogger
{
    public const LogEventLevel DefaultLogEventLevel = LogEventLevel.Information;
    private const string LokiUrl = "https://logs.example";
    private const string LokiUsername = "logsuser";
    private const string LokiPassword = "<loki-password>";

    /// <summary>
    /// Each call returns a new options object; the name is copied as given, unchecked, so null
    /// stays null.
    /// </summary>
    public static LokiLoggerBuilderOptions GetConfiguration(string applicationName) => new()
    {
        Application = applicationName,
        LokiUrl = LokiUrl,
        LokiUsername = LokiUsername,
        LokiPassword = LokiPassword
    };
}
