namespace Dalrotix.Monitoring.Logging;

/// <summary>
/// The logger that audit runs write to; kept apart from the process logger in the container.
/// </summary>
public interface IAuditLokiLogger : ILokiLogger
{
}
