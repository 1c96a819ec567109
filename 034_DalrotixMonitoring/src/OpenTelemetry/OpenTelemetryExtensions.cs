/*
 * Registers OpenTelemetry metrics and tracing for a service from bound options, and provides the
 * request-pipeline step that exposes an optionally authenticated Prometheus scrape endpoint. The
 * configuration overload binds options and hands off to the options overload. That overload skips
 * repeat, disabled or invalid registrations, then adds a marker, a startup filter, a diagnostics
 * hosted service and metric and trace pipelines that share one resource. MetricStream chooses tag
 * keys, a cardinality limit and histogram buckets for each instrument, and ConfigureOtlpExporter
 * maps the single set of OTLP settings onto each signal's exporter.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Exporter.Prometheus;
using OpenTelemetry.Instrumentation.AspNetCore;
using OpenTelemetry.Instrumentation.Http;
using OpenTelemetry.Instrumentation.Process;
using OpenTelemetry.Instrumentation.Runtime;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Dalrotix.Monitoring.CorrelationId;
using Dalrotix.Monitoring.Logging;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Net.Http;

namespace Dalrotix.Monitoring.OpenTelemetry;

public static class OpenTelemetryExtensions
{
    public static IServiceCollection AddObservability(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<ObservabilityOptions>? configureOptions = null)
    {
        var options = new ObservabilityOptions();
        try
        {
            configuration.GetSection("Observability").Bind(options);
            // configureOptions runs after Bind, so values set in code override configured ones. An
            // InvalidOperationException thrown from the delegate also ends in the catch below.
            configureOptions?.Invoke(options);
        }
        catch (InvalidOperationException)
        {
            // Malformed configuration must not prevent the application from
            // starting. Emit only the fixed internal diagnostic and disable
            // optional observability — never echo the rejected configuration.
            TelemetryDiagnostics.ConfigurationRejected();
            // Returning the collection unchanged means no telemetry services at all are registered
            // for this call.
            return services;
        }

        return AddObservability(services, options);
    }

    public static IServiceCollection AddObservability(
        this IServiceCollection services,
        ObservabilityOptions options)
    {
        // The marker makes repeat calls no-ops, so the first successful call's options win.
        // Disabled or invalid calls return before the marker is added, so a later call can still
        // register.
        if (services.Any(static descriptor => descriptor.ServiceType == typeof(ObservabilityRegistration)))
        {
            return services;
        }

        if (!options.Enabled)
        {
            return services;
        }

        if (!options.IsValid())
        {
            TelemetryDiagnostics.ConfigurationRejected();
            return services;
        }

        services.AddSingleton(new ObservabilityRegistration());
        services.AddTransient<IStartupFilter, NoiseMetricsFilter>();
        services.AddSingleton<TelemetryDiagnostics>();
        // The hosted service resolves the already registered singleton, so hosting and any other
        // consumers share one TelemetryDiagnostics instance.
        services.AddHostedService(static provider => provider.GetRequiredService<TelemetryDiagnostics>());

        // CreateEmpty starts without the SDK's default resource attributes, so the resource
        // carries only what the options produce. Both pipelines below reuse this builder.
        var resource = ResourceBuilder.CreateEmpty().AddAttributes(options.CreateResourceAttributes());
        var observability = services.AddOpenTelemetry();

        if (options.MetricsEnabled)
        {
            observability.WithMetrics(metrics =>
        {
            metrics
                .SetResourceBuilder(resource)
                .AddMeter(options.ServiceName)
                .AddMeter("Dalrotix.ServiceHttp")
                .AddMeter("Dalrotix.FeatureFlags.Client");

            var boundaries = options.HistogramBoundaries;
            // The view runs for every instrument from the added meters. The boundaries dictionary
            // is captured once here.
            metrics.AddView(instrument => MetricStream(instrument, boundaries));

            if (options.AdditionalMeters is not null)
            {
                foreach (var meter in options.AdditionalMeters)
                {
                    metrics.AddMeter(meter);
                }
            }

            if (options.RuntimeMetricsEnabled)
            {
                metrics.AddRuntimeInstrumentation().AddProcessInstrumentation();
            }

            if (options.PrometheusEnabled)
            {
                metrics.AddPrometheusExporter();
            }

            if (options.OtlpEnabled)
            {
                // The periodic reader exports on the configured interval and timeout.
                // ConfigureOtlpExporter also applies these values to the batch settings.
                metrics.AddOtlpExporter((exporter, reader) =>
                {
                    ConfigureOtlpExporter(exporter, options, "metrics");
                    reader.PeriodicExportingMetricReaderOptions.ExportIntervalMilliseconds =
                        options.ExportIntervalMilliseconds;
                    reader.PeriodicExportingMetricReaderOptions.ExportTimeoutMilliseconds =
                        options.ExportTimeoutMilliseconds;
                });
            }
        });
        }

        if (options.TracingEnabled)
        {
            observability.WithTracing(tracing =>
        {
            // Spans with a parent follow the parent's sampling decision. Root spans are kept at
            // the configured ratio, so 0.1 keeps about one root trace in ten. The attribute policy
            // processor is added before the OTLP exporter.
            tracing
                .SetResourceBuilder(resource)
                .SetSampler(new ParentBasedSampler(new TraceIdRatioBasedSampler(options.RootSamplingRatio)))
                .AddSource(options.ServiceName)
                .AddSource("Dalrotix.ServiceHttp")
                .AddProcessor(new TelemetryAttributePolicy(options.OperationNames));

            if (options.AdditionalTraceSources is not null)
            {
                foreach (var source in options.AdditionalTraceSources)
                {
                    tracing.AddSource(source);
                }
            }

            if (options.AspNetCoreInstrumentationEnabled)
            {
                tracing.AddAspNetCoreInstrumentation(static instrumentation =>
                {
                    // Exceptions are not recorded as span events.
                    instrumentation.RecordException = false;
                    // Requests whose path IsNoise flags get no server span.
                    instrumentation.Filter = static context => !TelemetryAttributePolicy.IsNoise(context.Request.Path.Value);
                });
            }

            if (options.HttpClientInstrumentationEnabled)
            {
                tracing.AddHttpClientInstrumentation(static instrumentation =>
                {
                    // A client span is created only when the request passes IsTrustedRequest and
                    // its path is not noise. A request without a RequestUri passes null to
                    // IsNoise.
                    instrumentation.FilterHttpRequestMessage = static request =>
                        DalrotixHttpContextHandler.IsTrustedRequest(request) &&
                        !TelemetryAttributePolicy.IsNoise(request.RequestUri?.AbsolutePath);
                });
            }

            if (options.OtlpEnabled)
            {
                tracing.AddOtlpExporter(exporter => ConfigureOtlpExporter(exporter, options, "traces"));
            }
        });
        }

        return services;
    }

    /// <summary>
    /// Empty type used only as the service-type key for the duplicate-registration check.
    /// </summary>
    private sealed class ObservabilityRegistration;

    /// <summary>
    /// Because the middleware is added before next(app), it runs ahead of every middleware the
    /// application registers.
    /// </summary>
    private sealed class NoiseMetricsFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) =>
            app =>
            {
                app.Use(async (context, provider) =>
                {
                    // When ASP.NET Core exposes the metrics tags feature, noise paths are excluded
                    // from its HTTP server metrics. Without the feature the request passes through
                    // untouched.
                    if (TelemetryAttributePolicy.IsNoise(context.Request.Path.Value) &&
                        context.Features.Get<IHttpMetricsTagsFeature>() is { } tags)
                    {
                        tags.MetricsDisabled = true;
                    }

                    await provider().ConfigureAwait(false);
                });
                next(app);
            };
    }

    internal const string FeatureFlagsClientMeterName = "Dalrotix.FeatureFlags.Client";
    internal const int HttpServerDurationCardinalityLimit = 2048;

    /// <summary>
    /// Example: the server request-duration instrument gets its own tag keys and a limit of 2048.
    /// Any other instrument gets the general tag keys and a limit of 128.
    /// </summary>
    internal static MetricStreamConfiguration MetricStream(
        Instrument instrument,
        IReadOnlyDictionary<string, double[]> boundaries)
    {
        var httpServerDuration = instrument.Name == DalrotixAttributes.HttpServerRequestDuration;
        var tagKeys = httpServerDuration
            ? TelemetryAttributePolicy.HttpServerDurationTagKeys
            : TelemetryAttributePolicy.MetricTagKeys;
        var cardinalityLimit = httpServerDuration ? HttpServerDurationCardinalityLimit : 128;
        // The lookup is by exact instrument name. Only a matching entry switches the stream to
        // explicit histogram buckets; otherwise just tag keys and the limit apply.
        if (!boundaries.TryGetValue(instrument.Name, out var bucketBoundaries))
        {
            return new MetricStreamConfiguration
            {
                TagKeys = tagKeys,
                CardinalityLimit = cardinalityLimit
            };
        }

        return new ExplicitBucketHistogramConfiguration
        {
            TagKeys = tagKeys,
            CardinalityLimit = cardinalityLimit,
            Boundaries = bucketBoundaries
        };
    }

    internal static void ConfigureOtlpExporter(
        OtlpExporterOptions exporter,
        ObservabilityOptions options,
        string signal)
    {
        // ObservabilityOptions intentionally has one OTLP endpoint for both
        // signals. With the HTTP/protobuf protocol the SDK requires
        // signal-specific `/v1/metrics` / `/v1/traces` endpoint options, so
        // it is derived per signal from that single configured endpoint. The
        // gRPC protocol already routes by service, so it uses a root endpoint.
        var withSignalPath = options.OtlpProtocol == OtlpExportProtocol.HttpProtobuf
            ? OtlpLoggingDefaults.SignalEndpoint(options.OtlpEndpoint, signal)
            : string.IsNullOrWhiteSpace(options.OtlpEndpoint)
                ? OtlpLoggingDefaults.Endpoint
                : options.OtlpEndpoint;

        // new Uri requires an absolute URI string. A malformed endpoint throws while the exporter
        // is being configured.
        exporter.Endpoint = new Uri(withSignalPath);
        exporter.Protocol = options.OtlpProtocol;
        exporter.Headers = options.OtlpHeaders;
        exporter.TimeoutMilliseconds = options.ExportTimeoutMilliseconds;
        // ExportIntervalMilliseconds also serves as the batch scheduled delay, so batched export
        // and the metric reader share one cadence.
        exporter.BatchExportProcessorOptions = new BatchExportProcessorOptions<Activity>
        {
            MaxQueueSize = options.ExportQueueSize,
            MaxExportBatchSize = options.ExportBatchSize,
            ScheduledDelayMilliseconds = options.ExportIntervalMilliseconds,
            ExporterTimeoutMilliseconds = options.ExportTimeoutMilliseconds
        };
    }

    /// <summary>
    /// These options come only from the delegate, not from configuration.
    /// </summary>
    public static IApplicationBuilder UseObservability(this IApplicationBuilder app, Action<ObservabilityMiddlewareOptions>? configureOptions = null)
    {
        var options = new ObservabilityMiddlewareOptions();
        configureOptions?.Invoke(options);

        if (options.UsePrometheusScrapingEndpoint)
        {
            // Authentication middleware is added only for a configured auth type other than None.
            if (options.Authentication is not null && options.Authentication.AuthType != MetricsAuthType.None)
            {
                // StartsWithSegments matches the path itself and sub-paths such as /metrics/x, but
                // not /metricsx. The UseWhen branch rejoins the main pipeline, so it must be
                // registered before the scrape endpoint for authentication to run first.
                app.UseWhen(
                    context => context.Request.Path.StartsWithSegments(options.PrometheusEndpointPath),
                    appBuilder =>
                    {
                        appBuilder.UseMiddleware<MetricsAuthenticationMiddleware>(options.Authentication);
                    });
            }

            app.UseOpenTelemetryPrometheusScrapingEndpoint(options.PrometheusEndpointPath);
        }

        return app;
    }
}
