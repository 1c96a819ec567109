using Sentry.Extensibility;
using Serilog.Events;
using Serilog.Sinks.OpenTelemetry;

namespace Dalrotix.Monitoring.Logging;

/// Configuration options for building a Loki-enabled Serilog logger.
public sealed class LokiLoggerBuilderOptions
{
    /// The application name, injected as a Loki label.
    public string? Application { get; set; }

    /// The Loki push endpoint URL.
    public string? LokiUrl { get; set; }

    /// The Loki username (Basic Auth).
    public string? LokiUsername { get; set; }

    /// The Loki password (Basic Auth).
    public string? LokiPassword { get; set; }

    /// The minimum log level for console output.
    public LogEventLevel MinimumConsoleLogEventLevel { get; set; } = LogEventLevel.Information;

    /// The minimum log level for Loki output.
    public LogEventLevel MinimumLokiLogEventLevel { get; set; } = LogEventLevel.Information;

    /// Custom Loki labels.
    public IReadOnlyCollection<LokiLoggerLabel>? LokiLabels { get; set; }

    /// The optional Sentry DSN. Null/empty disables the Sentry sink.
    public string? SentryDsn { get; set; }

    /// Whether to write Sentry diagnostic output.
    public bool SentryDebug { get; set; }

    /// The release identifier attached to Sentry events.
    public string? SentryRelease { get; set; }

    /// The environment attached to Sentry events (development, staging, production, etc.).
    public string? SentryEnvironment { get; set; }

    /// Tag values stamped on every Sentry event.
    public IReadOnlyDictionary<string, string>? SentryDefaultTags { get; set; }

    /// Log-event property names whose values should be lifted to Sentry tags.
    public IReadOnlyCollection<string>? SentryTagProperties { get; set; }

    /// Log-event property name from which to derive Sentry <c>User.Id</c> (optional).
    public string? SentryUserIdProperty { get; set; }

    /// Log-event property name from which to derive Sentry <c>User.Email</c> (optional).
    public string? SentryUserEmailProperty { get; set; }

    /// Log-event property name from which to derive Sentry <c>User.Username</c> (optional).
    public string? SentryUserNameProperty { get; set; }

    /// Log-event property name from which to derive Sentry <c>User.IpAddress</c> (optional).
    public string? SentryUserIpProperty { get; set; }

    /// Optional substitute Sentry transport.
    internal ITransport? SentryTransport { get; set; }

    /// The primary sink transport used by convenience logger-creation methods.
    public LogTransport Transport { get; set; } = LogTransport.Otlp;

    /// OTLP exporter wire protocol. Protobuf is enabled by default.
    public OtlpProtocol OtlpProtocol { get; set; } = OtlpProtocol.HttpProtobuf;

    /// Log-event property names that should be emitted as searchable Loki labels.
    public IReadOnlyCollection<string>? PropertiesAsLabels { get; set; }

    /// Whether browser-originated events are excluded. Default true.
    public bool ExcludeBrowserEvents { get; set; } = true;
}
