/*
 * Wraps every Quartz job the factory creates so that each run happens inside a telemetry scope.
 * The scope holds an Activity linked to the trace that scheduled the job, Serilog log-context
 * properties, and metrics for active, completed and duration. JobTelemetry.Begin makes an
 * Execution current through an AsyncLocal, and Dispose puts back the previous Execution and
 * Activity, so Begin and Dispose must nest on the same async flow. CaptureInitiator writes the
 * JobDataMap keys that the Execution constructor later reads and re-checks. Code running inside a
 * job can call MarkFailed to turn a reported success into a failure.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

using Dalrotix.Monitoring.CorrelationId;
using Dalrotix.Monitoring.OpenTelemetry;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Quartz;
using Quartz.Simpl;
using Quartz.Spi;

using Serilog;
using Serilog.Context;
using Serilog.Core.Enrichers;

using System.Security.Cryptography;
using System.Text;

namespace Dalrotix.JobScheduler.Common.Telemetry;

public sealed partial class JobTelemetryListener : MicrosoftDependencyInjectionJobFactory
{
    private readonly IServiceProvider _services;

    public JobTelemetryListener(IServiceProvider services, Microsoft.Extensions.Options.IOptions<QuartzOptions> options)
        : base(services, options) => _services = services;

    /// <summary>
    /// The logger comes from the container when one is registered, and falls back to the static
    /// Serilog logger otherwise.
    /// </summary>
    protected override IJob InstantiateJob(TriggerFiredBundle bundle, IScheduler scheduler)
        => new InstrumentedJob(base.InstantiateJob(bundle, scheduler), _services.GetService<ILogger>() ?? Log.Logger);

    private sealed class InstrumentedJob(IJob inner, ILogger logger) : IJob, IJobWrapper, IAsyncDisposable
    {
        private readonly IJob _inner = inner;
        public IJob Target => _inner;

        public Task Execute(IJobExecutionContext context)
        {
            // SuppressFlow keeps the caller's AsyncLocal state, including Activity.Current and
            // CurrentExecution, out of Task.Run. Each run therefore starts with no parent activity
            // and no outer Execution. Disposing the flow control at the end of this synchronous
            // method restores flow for the caller.
            using var _ = ExecutionContext.SuppressFlow();
            return Task.Run(async () =>
            {
                var jobKey = context.JobDetail.Key;
                var jobId = JobTelemetry.Identity(context.Scheduler.SchedulerName, jobKey.Group, jobKey.Name);
                // The run id combines the job id, the trigger key and FireInstanceId, so separate
                // firings of the same job get separate ids.
                var runId = JobTelemetry.Identity(jobId, context.Trigger.Key.Group, context.Trigger.Key.Name, context.FireInstanceId);
                // RefireCount starts at 0, so the first attempt is reported as attempt 1.
                using var telemetry = JobTelemetry.Begin("job.execute", jobId, runId, context.RefireCount + 1, context.JobDetail.JobDataMap, logger);
                try
                {
                    await _inner.Execute(context).ConfigureAwait(false);
                    // A job that returns normally after its token was cancelled is reported as
                    // cancelled, not as success.
                    telemetry.Complete(context.CancellationToken.IsCancellationRequested ? "cancelled" : "success");
                }
                catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
                {
                    telemetry.Complete("cancelled"); throw;
                }
                catch { telemetry.Complete("failure"); throw; }
            }, CancellationToken.None);
        }

        public async ValueTask DisposeAsync()
        {
            if (_inner is IAsyncDisposable d) await d.DisposeAsync().ConfigureAwait(false);
            else if (_inner is IDisposable d2) d2.Dispose();
        }
    }
}

public static class JobTelemetry
{
    public const string SourceName = "Dalrotix.JobScheduler";
    public const string InitiatingTraceKey = "telemetry.initiating.traceparent";
    public const string InitiatingUserKey = "telemetry.initiating.user";
    public const string InitiatingNamespaceKey = "telemetry.initiating.namespace";
    private static readonly ActivitySource Source = new(SourceName);
    private static readonly Meter Meter = new(SourceName);
    /// <summary>
    /// Holds the innermost Execution on the current async flow. MarkFailed acts on it, and it does
    /// nothing when this is null.
    /// </summary>
    private static readonly AsyncLocal<Execution?> CurrentExecution = new();
    private static long _observationFailures;
    /// <summary>
    /// Reports the running count of exceptions swallowed by Observe and by a failed activity start.
    /// </summary>
    private static readonly ObservableCounter<long> Failures = Meter.CreateObservableCounter("dalrotix.job.telemetry.failures", () => ObservationFailures);
    private static readonly Counter<long> Completed = Meter.CreateCounter<long>("dalrotix.job.executions");
    private static readonly UpDownCounter<long> Active = Meter.CreateUpDownCounter<long>("dalrotix.job.active");
    private static readonly Histogram<double> Duration = Meter.CreateHistogram<double>("dalrotix.job.duration", "s");

    public static void MarkFailed()
        => CurrentExecution.Value?.MarkFailed();

    public static long ObservationFailures => Interlocked.Read(ref _observationFailures);

    /// <summary>
    /// Each part is length-prefixed before hashing, so ("ab","c") becomes "2:ab1:c" and ("a","bc")
    /// becomes "1:a2:bc". Different splits of the same text therefore give different SHA-256 hex
    /// ids.
    /// </summary>
    public static string Identity(params string[] parts)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Concat(parts.Select(p => $"{p.Length}:{p}")))));

    public static void CaptureInitiator(
        Quartz.JobDataMap data, string? verifiedUser = null, string? verifiedNamespace = null)
    {
        // Stale keys are removed first, so values from an earlier capture never survive when the
        // current trace or user is absent or invalid.
        data.Remove(InitiatingUserKey); data.Remove(InitiatingNamespaceKey);
        data.Remove(InitiatingTraceKey);
        // Only W3C ids are stored. Their 55-character traceparent form is what the Execution
        // constructor checks for.
        if (Activity.Current is { IdFormat: ActivityIdFormat.W3C } a && a.Id is not null)
            data[InitiatingTraceKey] = a.Id;
        // User and namespace are stored only together, and only when both pass validation.
        if (RequestCorrelationContext.IsValid(verifiedUser) && ValidNamespace(verifiedNamespace))
        {
            data[InitiatingUserKey] = verifiedUser!; data[InitiatingNamespaceKey] = verifiedNamespace!;
        }
    }
    /// <summary>
    /// Allowed namespaces are matched exactly and case-sensitively.
    /// </summary>
    private static bool ValidNamespace(string? value) => value is "management" or "management-admin" or "infra-operator";

    public static ObservabilityOptions HostOptions(IConfiguration configuration, string environment, string service)
    {
        // These defaults are set before Bind, so configuration can override them. If binding
        // throws InvalidOperationException, observability is disabled instead of failing startup.
        var options = new ObservabilityOptions { Environment = environment, OtlpEnabled = true, PrometheusEnabled = false };
        try { configuration.GetSection("Observability").Bind(options); }
        catch (InvalidOperationException) { options.Enabled = false; }
        // These fields are assigned after Bind, so configuration cannot override them.
        options.ServiceName = service;
        options.HttpClientInstrumentationEnabled = false;
        // ASPNETCORE_ENVIRONMENT, when set, takes precedence over the environment argument.
        options.ResourceAttributes = new() { ["Application"] = service, ["Environment"] = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? environment };
        options.AdditionalTraceSources = [SourceName, "Dalrotix.ServiceHttp"];
        options.AdditionalMeters = [SourceName];
        options.OperationNames = ["job.execute", "monitor.reconcile", "monitor.tenant", "job.tenant", "HTTP service"];
        return options;
    }

    public static void Observe(Action action)
    {
        // Every exception is swallowed and counted, so metrics and logging can never fail the
        // caller.
        try { action(); }
        catch (Exception) { Interlocked.Increment(ref _observationFailures); }
    }

    public static Execution Begin(string operation, string jobId, string runId, int attempt, JobDataMap? metadata = null, ILogger? logger = null)
        => new(operation, jobId, runId, attempt, metadata, logger ?? Log.Logger);

    public sealed class Execution : IDisposable
    {
        private readonly ILogger _logger;
        private readonly Activity? _activity;
        private readonly IDisposable? _scope;
        private readonly string _operation;
        private readonly long _start = Stopwatch.GetTimestamp();
        /// <summary>
        /// Defaults to failure, so an Execution disposed without a call to Complete reports
        /// failure.
        /// </summary>
        private string _outcome = "failure";
        private bool _disposed, _handledFailure;
        private readonly Execution? _previousExecution;
        private readonly Activity? _previousActivity;

        internal Execution(string operation, string job, string run, int attempt, JobDataMap? metadata, ILogger logger)
        {
            // The outer Execution and Activity are saved here and restored in Dispose, which lets
            // executions nest.
            _previousExecution = CurrentExecution.Value;
            CurrentExecution.Value = this;
            _previousActivity = Activity.Current;
            _logger = logger.ForContext(GetType());
            // Only the two monitor names are kept. Any other name, such as "job.tenant", is
            // recorded as "job.execute".
            _operation = operation is "monitor.reconcile" or "monitor.tenant" ? operation : "job.execute";
            var links = Array.Empty<ActivityLink>();
            // The initiating trace is parsed as a remote context and attached as a link. With a
            // default parent context, StartActivity parents on Activity.Current if there is one.
            if (metadata is not null && metadata[InitiatingTraceKey] is string trace && trace.Length == 55
                && ActivityContext.TryParse(trace, null, true, out var remote))
                links = [new ActivityLink(remote)];
            // StartActivity returns null when nothing listens, and every later use of _activity
            // tolerates null.
            try { _activity = Source.StartActivity(_operation, ActivityKind.Internal, default(ActivityContext), null, links); }
            catch (Exception)
            {
                Interlocked.Increment(ref _observationFailures);
                // Resets Activity.Current in case a failed start left it changed.
                Activity.Current = _previousActivity;
            }
            var values = new Dictionary<string, object?>
            {
                ["dalrotix.job.id"] = job,
                ["dalrotix.run.id"] = run,
                ["dalrotix.attempt.id"] = Identity(run, attempt.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ["dalrotix.attempt.number"] = attempt,
                ["dalrotix.principal.id"] = _operation.StartsWith("monitor.", StringComparison.Ordinal) ? "cloud-monitor" : "scheduler",
                ["dalrotix.principal.kind"] = "service"
            };
            // The initiator is validated again on read, since the map may have changed after
            // CaptureInitiator wrote it.
            if (metadata?[InitiatingUserKey] is string u && RequestCorrelationContext.IsValid(u)
                && metadata[InitiatingNamespaceKey] is string ns && ValidNamespace(ns))
            {
                values["user.id"] = u;
                values["dalrotix.user.namespace"] = ns;
            }
            var enrichers = values.Select(p => new PropertyEnricher(p.Key, p.Value)).ToArray();
            // The pushed log-context scope is kept so that Dispose can pop it.
            _scope = LogContext.Push(enrichers);
            foreach (var pair in values) _activity?.SetTag(pair.Key, pair.Value);
            Observe(() => Active.Add(1, new KeyValuePair<string, object?>("operation", _operation)));
            Observe(() => _logger.Information("Background execution started for {Operation}", _operation));
        }

        internal void MarkFailed() => _handledFailure = true;

        public void Complete(string outcome)
            => _outcome = _handledFailure && outcome == "success" ? "failure" : outcome is "success" or "cancelled" ? outcome : "failure";

        public void Dispose()
        {
            // A second Dispose returns early, so metrics and the active count are never emitted
            // twice.
            if (_disposed) return;
            _disposed = true;
            _activity?.SetTag("outcome", _outcome);
            // Only failures mark the activity with Error status. Cancelled runs keep the default
            // status.
            if (_outcome == "failure") _activity?.SetStatus(ActivityStatusCode.Error);
            var tags = new TagList { { "operation", _operation }, { "outcome", _outcome } };
            Observe(() => Completed.Add(1, tags));
            Observe(() => Duration.Record(Stopwatch.GetElapsedTime(_start).TotalSeconds, tags));
            Observe(() => Active.Add(-1, new KeyValuePair<string, object?>("operation", _operation)));
            if (_outcome == "failure") Observe(() => _logger.Error("Background execution completed for {Operation} with {Outcome}", _operation, _outcome));
            else Observe(() => _logger.Information("Background execution completed for {Operation} with {Outcome}", _operation, _outcome));
            _scope?.Dispose();
            // Observability must never fail the (possibly successful) job, so
            // telemetry disposal is observed exactly like the other emissions.
            Observe(() => _activity?.Dispose());
            // Restoring these here means Dispose has to run on the same async flow as the
            // constructor.
            Activity.Current = _previousActivity;
            CurrentExecution.Value = _previousExecution;
        }
    }
}
