using System.Collections.Concurrent;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.OpenTelemetry;

namespace Dalrotix.Monitoring.Logging;

/// <summary>
/// Serilog logger behind <see cref="ILokiLogger"/>: a console sink and, when
/// <see cref="LokiLoggerBuilderOptions.LokiUrl"/> is set, a remote OTLP sink, each with its own
/// level switch, plus properties stamped on every event.
/// </summary>
public class BaseLokiLogger : ICompatibilityLokiLogger
{
    private readonly LoggingLevelSwitch _consoleLevel;
    private readonly LoggingLevelSwitch _lokiLevel;
    private readonly ConcurrentDictionary<string, object> _globalProperties;
    private readonly Logger? _remote;
    private readonly ILogger _logger;

    public BaseLokiLogger(LokiLoggerBuilderOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        _consoleLevel = new LoggingLevelSwitch(options.MinimumConsoleLogEventLevel);
        _lokiLevel = new LoggingLevelSwitch(options.MinimumLokiLogEventLevel);
        _globalProperties = new ConcurrentDictionary<string, object>();

        var configuration = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .Enrich.FromLogContext()
            .Enrich.With(new GlobalPropertiesEnricher(_globalProperties))
            .WriteTo.Console(levelSwitch: _consoleLevel);

        if (!string.IsNullOrEmpty(options.Application))
        {
            configuration.Enrich.WithProperty("Application", options.Application);
        }

        // Without an endpoint nothing leaves the machine.
        if (!string.IsNullOrEmpty(options.LokiUrl))
        {
            _remote = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(_lokiLevel)
                .WriteTo.OpenTelemetry(sink =>
                {
                    sink.Endpoint = options.LokiUrl;
                    sink.Protocol = options.OtlpProtocol;
                    sink.ResourceAttributes["service.name"] = options.Application ?? "dalrotix";
                })
                .CreateLogger();
            configuration.WriteTo.Logger(_remote);
        }

        _logger = configuration.CreateLogger();
    }

    /// <summary>A logger that writes through <paramref name="parent"/>'s sinks, switches and properties.</summary>
    protected BaseLokiLogger(BaseLokiLogger parent, ILogger logger)
    {
        _consoleLevel = parent._consoleLevel;
        _lokiLevel = parent._lokiLevel;
        _globalProperties = parent._globalProperties;
        _remote = parent._remote;
        _logger = logger;
    }


    public void Write(LogEvent logEvent) => _logger.Write(logEvent);

    public void UpdateConsoleLogEventLevel(LogEventLevel level) => _consoleLevel.MinimumLevel = level;

    public void UpdateLokiLogEventLevel(LogEventLevel level) => _lokiLevel.MinimumLevel = level;

    public void AddGlobalEnrichProperty(string name, object value) => _globalProperties[name] = value;

    /// <summary>
    /// Sends what the remote sink still buffers and closes it; the console keeps writing. Called
    /// as the process ends.
    /// </summary>
    public void Flush() => _remote?.Dispose();

    private sealed class GlobalPropertiesEnricher(ConcurrentDictionary<string, object> properties) : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            foreach (var (name, value) in properties)
            {
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(name, value));
            }
        }
    }
}
