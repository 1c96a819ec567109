using Dalrotix.Common.Configuration;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.Desktop.Core.Logging;

/// <summary>
/// The desktop process logger: console always, and OTLP when an endpoint is set
/// (<see cref="OtlpLoggingDefaults.EndpointVariable"/>); nothing leaves the machine otherwise.
/// </summary>
public static class DesktopLogger
{
    public const string ApplicationName = "Dalrotix.Desktop";

    public static BaseLokiLogger CreateLogger(EnvironmentType environmentType)
    {
        var logger = new BaseLokiLogger(new LokiLoggerBuilderOptions
        {
            Application = ApplicationName,
            LokiUrl = OtlpLoggingDefaults.IsConfigured ? OtlpLoggingDefaults.SignalEndpoint(null, "logs") : null
        });
        logger.AddGlobalEnrichProperty("EnvironmentType", environmentType.ToString());
        return logger;
    }
}
