using System.Diagnostics.Metrics;
using Dalrotix.Core.Metrics;

namespace Dalrotix.Desktop.Core.Metrics;

/// <summary>
/// Counts the desktop's usage metrics on the desktop meter, one counter tagged with the metric's
/// name, for the telemetry pipeline to export.
/// </summary>
public sealed class DesktopMetricsClient : IMetricsClient
{
    public const string MeterName = "Dalrotix.Desktop.Metrics";

    private static readonly Meter Meter = new(MeterName);
    private static readonly Counter<long> Counter = Meter.CreateCounter<long>("desktop.metric.count");

    public void IncrementMetric(Metric metricToIncrement)
        => Counter.Add(1, new KeyValuePair<string, object?>("metric", metricToIncrement.ToString()));
}
