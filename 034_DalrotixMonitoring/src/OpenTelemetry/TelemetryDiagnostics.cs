using System.Diagnostics.Metrics;
using System.Diagnostics.Tracing;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Dalrotix.Monitoring.OpenTelemetry;

/// <summary>
/// Makes broken telemetry observable through the system rather than beside it.
///
/// Three things produce no signal of their own and are silent by design:
///
/// - OpenTelemetry's own SDK. When an exporter cannot deliver, spans and metrics are
///   dropped and the component-health checks still pass. Such failures are surfaced as a
///   cumulative count of the SDK's Warning, Error, and Critical events.
///
/// - The logging pipeline. Events a sink could not deliver are counted the same way.
///
/// - An invalid observability configuration, counted when the host refuses to start with it.
///
/// Each count is cumulative and life-long. An operator scraping /metrics can compute a rate
/// from two reads; this deliberately does not, because OpenTelemetry exposes ObservableCounter
/// rather than a delta instrument and a second timing mechanism would have to live here.
/// </summary>
public sealed class TelemetryDiagnostics : EventListener, IHostedService
{
    internal const string MeterName = "Dalrotix.Telemetry.Diagnostics";

    private static readonly ILogger Logger = Serilog.Log.ForContext<TelemetryDiagnostics>();
    /// <summary>
    /// Owned by this instance and disposed with it; the three counters live and die with it.
    /// </summary>
    private readonly Meter _meter = new(MeterName);
    private long _failures;
    /// <summary>
    /// Static, unlike the export count, so a rejection recorded before any instance exists is still
    /// read by the counter.
    /// </summary>
    private static long _configurationFailures;
    private static long _sinkFailures;

    public TelemetryDiagnostics()
    {
        _meter.CreateObservableCounter(
            "telemetry.export.failures",
            () => ExportFailures);
        _meter.CreateObservableCounter(
            "telemetry.log.failures",
            () => SinkFailures);
        _meter.CreateObservableCounter(
            "telemetry.configuration.failures",
            () => ConfigurationFailures);
    }

    public override void Dispose()
    {
        _meter.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Events sinks could not deliver - the pipeline's own, surfaced the same way the
    /// SDK's are.
    /// </summary>
    public static long SinkFailures => Interlocked.Read(ref _sinkFailures);

    internal static void SinkFailure() => Interlocked.Increment(ref _sinkFailures);

    public long ExportFailures => Interlocked.Read(ref _failures);

    /// <summary>
    /// Configurations the host refused to start with. Read from the globals rather than
    /// from an instance, because a misconfigured host has registered no services, so
    /// nothing of this type is ever constructed - and a counter that exists only where it
    /// could not be recorded has no signal at all rather than a zero one.
    /// </summary>
    public static long ConfigurationFailures => Interlocked.Read(ref _configurationFailures);

    protected override void OnEventSourceCreated(EventSource source)
    {
        // Only SDK sources are enabled; every other EventSource in the process is ignored.
        if (!source.Name.StartsWith("OpenTelemetry", StringComparison.Ordinal))
        {
            return;
        }

        // The OpenTelemetry SDK reports export failure only by writing to its own EventSource, so
        // it is subscribed here and nowhere else. Operational only: the per-request framework
        // events are not what the meter exists to count.
        EnableEvents(source, EventLevel.Warning);
    }

    protected override void OnEventWritten(EventWrittenEventArgs eventData)
    {
        // Every Warning, Error or Critical event counts as one failure, whatever its message, so
        // the count is an upper bound on delivery failures.
        if (eventData.Level is EventLevel.Critical or EventLevel.Error or EventLevel.Warning)
        {
            Interlocked.Increment(ref _failures);
        }
    }

    /// <summary>
    /// Records that the host refused an observability configuration.
    /// </summary>
    internal static void ConfigurationRejected()
    {
        Interlocked.Increment(ref _configurationFailures);

        Logger.Warning("Observability configuration rejected; host telemetry was not enabled");
    }

    /// <summary>
    /// Registered as a hosted service so the container constructs it at startup and the listener
    /// and meter are attached.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
