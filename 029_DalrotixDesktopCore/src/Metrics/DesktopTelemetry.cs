namespace Dalrotix.Desktop.Core.Metrics;

/// <summary>
/// Identity of this desktop process in logs and telemetry.
/// </summary>
public static class DesktopTelemetry
{
    /// <summary>A new id per process start; logs carry it as their correlation id.</summary>
    public static string SessionId { get; } = Guid.NewGuid().ToString("N");
}
