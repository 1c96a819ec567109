namespace Dalrotix.Monitoring.Logging;

/// A custom name/value label attached to Loki log streams.
public sealed class LokiLoggerLabel
{
    /// The label name.
    public string? Name { get; set; }

    /// The label value.
    public string? Value { get; set; }
}
