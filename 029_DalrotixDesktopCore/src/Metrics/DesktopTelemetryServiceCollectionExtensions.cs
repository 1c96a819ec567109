using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry;
using OpenTelemetry.Trace;
using Dalrotix.Core.Monitoring;
using Dalrotix.Desktop.Core.Logging;
using Dalrotix.Monitoring.Logging;
using Dalrotix.Monitoring.OpenTelemetry;

namespace Dalrotix.Desktop.Core.Metrics;

public static class DesktopTelemetryServiceCollectionExtensions
{
    /// <summary>
    /// The desktop's traces and metrics: its session id on every signal, the machine id (read when
    /// each activity starts, as settings load later) on every activity; exported over OTLP only
    /// where an endpoint is set.
    /// </summary>
    public static IServiceCollection AddDesktopTelemetry(this IServiceCollection services, Func<IServiceProvider, string?> machineIdProvider)
    {
        services.AddObservability(new ObservabilityOptions
        {
            ServiceName = DesktopLogger.ApplicationName,
            OtlpEnabled = OtlpLoggingDefaults.IsConfigured,
            AdditionalMeters = [DesktopMetricsClient.MeterName, DesktopOperations.SourceName],
            AdditionalTraceSources = [DesktopOperations.SourceName],
            ResourceAttributes = new Dictionary<string, object> { [DalrotixAttributes.DesktopSessionId] = DesktopTelemetry.SessionId }
        });

        services.ConfigureOpenTelemetryTracerProvider((sp, tracing) =>
            tracing.AddProcessor(new MachineIdProcessor(() => machineIdProvider(sp))));

        return services;
    }

    private sealed class MachineIdProcessor(Func<string?> machineId) : BaseProcessor<Activity>
    {
        public override void OnStart(Activity data)
        {
            if (machineId() is { Length: > 0 } id)
            {
                data.SetTag(DalrotixAttributes.DeviceId, id);
            }
        }
    }
}
