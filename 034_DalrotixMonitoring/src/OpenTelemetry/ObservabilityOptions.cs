/*
 * Holds the switches for each telemetry signal, the single OTLP endpoint and protocol, and the
 * export batching sizes, and extends TelemetryIdentityOptions for ServiceName, ServiceVersion,
 * ServiceInstanceId and Environment. AddObservability binds these settings and must get true from
 * IsValid before it registers anything. ConfigureLogger can point log export at the same OTLP
 * endpoint. By default, OTLP export, HttpClient tracing and exception recording are off, while
 * metrics, tracing, logging, Prometheus and runtime metrics are on.
 */
using OpenTelemetry.Exporter;
using Serilog.Sinks.OpenTelemetry;
using Dalrotix.Monitoring.Logging;

namespace Dalrotix.Monitoring.OpenTelemetry;

public class ObservabilityOptions : TelemetryIdentityOptions
{
    public bool Enabled { get; set; } = true;

    public bool MetricsEnabled { get; set; } = true;

    public bool TracingEnabled { get; set; } = true;

    public bool LoggingEnabled { get; set; } = true;

    public bool PrometheusEnabled { get; set; } = true;

    public bool AspNetCoreInstrumentationEnabled { get; set; } = true;

    public bool HttpClientInstrumentationEnabled { get; set; }

    public bool RuntimeMetricsEnabled { get; set; } = true;

    /// <summary>
    /// Applies only to root spans through the sampler built in AddObservability. The default of 0.1
    /// keeps roughly one root trace in ten.
    /// </summary>
    public double RootSamplingRatio { get; set; } = 0.1;

    public bool OtlpEnabled { get; set; }

    /// <summary>
    /// This one endpoint is shared by metrics, traces and, through ConfigureLogger, logs. IsValid
    /// checks its form only when OtlpEnabled is true.
    /// </summary>
    public string OtlpEndpoint { get; set; } = OtlpLoggingDefaults.Endpoint;

    public OtlpExportProtocol OtlpProtocol { get; set; } = OtlpExportProtocol.HttpProtobuf;

    public string? OtlpHeaders { get; set; }

    /// <summary>
    /// These four export settings feed both the OTLP exporter and its batch processor. IsValid caps
    /// the timeout at 30 000 ms, the queue at 65 536 and the interval at 60 000 ms, and requires
    /// the batch size to be no larger than the queue size.
    /// </summary>
    public int ExportTimeoutMilliseconds { get; set; } = 3000;

    public int ExportQueueSize { get; set; } = 2048;

    public int ExportBatchSize { get; set; } = 256;

    public int ExportIntervalMilliseconds { get; set; } = 5000;

    public bool RecordExceptions { get; set; }

    /// <summary>
    /// Passed to TelemetryAttributePolicy in AddObservability. IsValid allows at most 256 entries,
    /// each of which must pass IsBounded.
    /// </summary>
    public List<string> OperationNames { get; set; } = [];

    public List<string>? AdditionalMeters { get; set; }

    public List<string>? AdditionalTraceSources { get; set; }

    /// <summary>
    /// Keyed by instrument name. A matching entry makes MetricStream return an explicit bucket
    /// histogram that uses these boundaries.
    /// </summary>
    public Dictionary<string, double[]> HistogramBoundaries { get; set; } = [];

    /// <summary>
    /// The logger switches to OTLP only when Enabled, LoggingEnabled and OtlpEnabled are all true.
    /// In that case it reuses OtlpEndpoint as LokiUrl, maps Grpc to Serilog's gRPC protocol and
    /// maps any other value to HTTP/protobuf. Otherwise its transport is left as it was, and
    /// ApplyTo runs in both cases.
    /// </summary>
    internal void ConfigureLogger(LokiLoggerBuilderOptions logger)
    {
        if (Enabled && LoggingEnabled && OtlpEnabled)
        {
            logger.Transport = LogTransport.Otlp;
            logger.LokiUrl = OtlpEndpoint;
            logger.OtlpProtocol = OtlpProtocol == OtlpExportProtocol.Grpc
                ? Serilog.Sinks.OpenTelemetry.OtlpProtocol.Grpc
                : Serilog.Sinks.OpenTelemetry.OtlpProtocol.HttpProtobuf;
        }

        ApplyTo(logger);
    }

    /// <summary>
    /// Every check must pass, or AddObservability registers nothing. For example, a
    /// RootSamplingRatio of 1.5, or an ExportBatchSize of 512 with an ExportQueueSize of 256,
    /// fails. When OtlpEnabled is true, the endpoint must be an absolute http or https URI with no
    /// user info, query or fragment.
    /// </summary>
    internal bool IsValid() =>
        double.IsFinite(RootSamplingRatio) &&
        RootSamplingRatio is >= 0 and <= 1 &&
        ExportTimeoutMilliseconds is >= 1 and <= 30_000 &&
        ExportQueueSize is >= 1 and <= 65_536 &&
        ExportBatchSize >= 1 && ExportBatchSize <= ExportQueueSize &&
        ExportIntervalMilliseconds is >= 1 and <= 60_000 &&
        Enum.IsDefined(OtlpProtocol) &&
        (!OtlpEnabled ||
         (Uri.TryCreate(OtlpEndpoint, UriKind.Absolute, out var endpoint) &&
          endpoint.Scheme is "http" or "https" &&
          string.IsNullOrEmpty(endpoint.UserInfo) &&
          string.IsNullOrEmpty(endpoint.Query) &&
          string.IsNullOrEmpty(endpoint.Fragment))) &&
        IsBounded(ServiceName) &&
        IsBounded(ServiceVersion) &&
        (ServiceInstanceId is null || IsBounded(ServiceInstanceId)) &&
        (Environment is null || IsBounded(Environment)) &&
        OperationNames is { Count: <= 256 } &&
        OperationNames.All(IsBounded) &&
        (AdditionalMeters is null || (AdditionalMeters.Count <= 64 && AdditionalMeters.All(IsBounded))) &&
        (AdditionalTraceSources is null || (AdditionalTraceSources.Count <= 64 && AdditionalTraceSources.All(IsBounded))) &&
        ValidHeaders(OtlpHeaders);

    /// <summary>
    /// Checks OTLP headers contain no control characters that enable header
    /// injection in downstream collectors. Each comma-separated entry must be a
    /// <c>key=value</c> pair with a non-empty key of ASCII letters, digits or
    /// hyphens, up to 8 KB and 32 entries.
    /// </summary>
    private static bool ValidHeaders(string? headers)
    {
        // Null or empty means there are no extra headers, and the value passes.
        if (string.IsNullOrEmpty(headers))
        {
            return true;
        }

        // The total length and the entry count are checked before any entry is parsed, so
        // oversized input is rejected early.
        if (headers.Length > 8 * 1024 || headers.Split(',').Length > 32)
        {
            return false;
        }

        // Each entry splits at its first '=' only, so "auth=a=b" keeps "a=b" as the value. Keys
        // are trimmed, so " x-key =v" passes. An empty entry, such as the one after the trailing
        // comma in "a=1,", has no '=' and fails.
        return headers.Split(',').All(header =>
        {
            var parts = header.Split('=', 2);
            return parts.Length == 2 &&
                   parts[0].Trim().Length > 0 &&
                   parts[0].Trim().All(character => char.IsAsciiLetterOrDigit(character) || character == '-') &&
                   !parts[1].Any(char.IsControl);
        });
    }
}
