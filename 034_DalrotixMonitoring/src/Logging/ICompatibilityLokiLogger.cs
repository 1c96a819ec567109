namespace Dalrotix.Monitoring.Logging;

/// <summary>
/// The process-wide Loki logger as the host resolves it from the container (flushed when the
/// application stops).
/// </summary>
public interface ICompatibilityLokiLogger : ILokiLogger
{
}
