/*
 * Thin static facade over OperationTelemetry for desktop operations. It exposes the desktop
 * activity source, switches telemetry on in desktop mode, and forwards operation starts and
 * startup timings unchanged, so callers never pass the desktop flag themselves.
 */
using System.Diagnostics;
using Serilog;

namespace Dalrotix.Core.Monitoring;

public static class DesktopOperations
{
    public const string SourceName = "Dalrotix.Desktop.Operations";

    public static ActivitySource Source => OperationTelemetry.DesktopSource;

    public static void Enable() => OperationTelemetry.Enable(desktop: true);

    public static OperationTelemetry.Operation Start(
        string name,
        ILogger logger,
        string? auditId = null,
        string? phase = null,
        long? websiteAuditCrawlId = null)
        => OperationTelemetry.Start(
            name, logger,
            auditId: auditId, phase: phase,
            websiteAuditCrawlId: websiteAuditCrawlId);

    public static void RecordStartup(double seconds, ILogger logger)
        => OperationTelemetry.RecordStartup(seconds, logger);
}
