using Dalrotix.Monitoring.Logging;

namespace Dalrotix.Desktop.Core.Logging;

/// <summary>
/// The desktop's audit logger: the process logger's sinks and levels, with each event marked as
/// coming from an audit.
/// </summary>
public sealed class DesktopAuditLogger : BaseLokiLogger, IAuditLokiLogger
{
    private DesktopAuditLogger(BaseLokiLogger logger)
        : base(logger, ((Serilog.ILogger)logger).ForContext("LogType", "Audit"))
    {
    }

    public static IAuditLokiLogger CreateLogger(BaseLokiLogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        return new DesktopAuditLogger(logger);
    }
}
