using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// OTel instruments for the platform-property contract. Exported through the
/// host's existing <c>AddMeter("Dalrotix.*")</c> registration — no provider-level wiring here.
/// </summary>
internal static class FeatureFlagsTelemetry
{
    /// <summary>The OpenTelemetry meter name; the hosts' <c>AddMeter("Dalrotix.*")</c> selector picks it up.</summary>
    private static readonly Lazy<(Histogram<double> RemoteDuration, Counter<long> Evaluations)> Instruments = new(() =>
    {
        // The meter and both instruments are created on first use and held for the process, so
        // repeated calls never register a second meter.
        var meter = new Meter("Dalrotix.FeatureFlags.Client");
        return (
            meter.CreateHistogram<double>("feature_flags.remote.duration", unit: "s"),
            meter.CreateCounter<long>("feature_flags.evaluations"));
    });

    internal static void RecordRemote(long started, string reason)
    {
        try
        {
            // Started is a Stopwatch timestamp from Stopwatch.GetTimestamp, not ticks or
            // milliseconds; the histogram records seconds to match its unit.
            Instruments.Value.RemoteDuration.Record(Stopwatch.GetElapsedTime(started).TotalSeconds,
                new KeyValuePair<string, object?>("reason", reason));
        }
        catch
        {
            // never let telemetry break an evaluation
        }
    }

    internal static void RecordEvaluation(string reason)
    {
        try
        {
            // Each evaluation adds one, tagged with its reason, so counts can be split per
            // outcome.
            Instruments.Value.Evaluations.Add(1, new KeyValuePair<string, object?>("reason", reason));
        }
        catch
        {
            // never let telemetry break an evaluation
        }
    }
}
