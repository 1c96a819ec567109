/*
 * Tracks long-running operations as tracing Activities, Serilog log events and metrics from one
 * static class. Enable must be called first; until then Start returns null, so callers must handle
 * a null operation. Each Operation stays in the shared Running set from construction until
 * Dispose. Observable gauges read that set when metrics are collected. Finish sets the outcome and
 * Progress updates page and queue counts. Dispose records duration and completion with the final
 * outcome. In desktop mode, activities come from the desktop source and every metric is also
 * written to a second meter.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Threading;
using Serilog;
using Serilog.Context;
using Serilog.Events;

namespace Dalrotix.Core.Monitoring
{
    public static class OperationTelemetry
    {
        public const string SourceName = "Dalrotix.Operations";
        internal static readonly ActivitySource DesktopSource = new ActivitySource("Dalrotix.Desktop.Operations");
        public static readonly ActivitySource Source = new ActivitySource(SourceName);
        private static readonly Meter Meter = new Meter(SourceName);
        private static readonly Meter DesktopMeter = new Meter("Dalrotix.Desktop.Operations");
        private static readonly Histogram<double> DesktopDuration = DesktopMeter.CreateHistogram<double>("desktop.operation.duration", "s");
        private static readonly Counter<long> DesktopCompleted = DesktopMeter.CreateCounter<long>("desktop.operation.completed");
        private static readonly Counter<long> DesktopCrawled = DesktopMeter.CreateCounter<long>("desktop.audit.pages");
        private static readonly Histogram<double> Duration = Meter.CreateHistogram<double>("dalrotix.operation.duration", "s");
        private static readonly Counter<long> Completed = Meter.CreateCounter<long>("dalrotix.operation.completed");
        private static readonly Counter<long> Crawled = Meter.CreateCounter<long>("dalrotix.audit.pages");
        /// <summary>
        /// Only the keys matter: the byte values are placeholders, and the gauges enumerate the
        /// keys at collection time.
        /// </summary>
        private static readonly ConcurrentDictionary<Operation, byte> Running = new ConcurrentDictionary<Operation, byte>();
        /// <summary>
        /// Plain static fields set by Enable and read from any thread without synchronization.
        /// </summary>
        private static bool _enabled, _desktop;
        /// <summary>
        /// Every operation and outcome pair listed here gets a zero increment, so the completion
        /// series exists before any real completion happens.
        /// </summary>
        private static readonly (string Operation, string[] Outcomes)[] DesktopPrimedCompletions = new[]
        {
            ("audit",    new[] { "success", "cancelled", "error", "interrupted", "paused", "unknown" }),
            ("export",   new[] { "success", "cancelled", "error", "unknown" })
        };

        static OperationTelemetry()
        {
            RegisterGauges(Meter, "dalrotix");
            RegisterGauges(DesktopMeter, "desktop");
        }

        private static void RegisterGauges(Meter meter, string prefix)
        {
            // Emits one measurement per fixed name, counting the running operations with that
            // name; operations renamed to "operation" are never counted here.
            meter.CreateObservableGauge(prefix + ".operation.active", () => new[] { "audit", "audit.phase", "export", "import" }.Select(name =>
                new Measurement<long>(Running.Keys.LongCount(x => x.Name == name), Tags(name))));
            // Sums the queue of every running operation, whatever its name, but tags the total as
            // audit.
            meter.CreateObservableGauge(prefix + ".audit.queue", () => new Measurement<long>(Running.Keys.Sum(x => x.Queue), Tags("audit")));
            // DefaultIfEmpty(0) keeps Max from throwing when no audit is running, so the gauge
            // reads 0; otherwise it reports the longest stall.
            meter.CreateObservableGauge(prefix + ".audit.progress.age", () => new Measurement<double>(
                Running.Keys.Where(x => x.Name == "audit").Select(x => x.ProgressAge).DefaultIfEmpty(0).Max(), Tags("audit")), "s");
        }

        public static void Enable(bool desktop = false)
        {
            _desktop = desktop;
            _enabled = true;
            if (desktop)
                PrimeDesktopCompletions();
        }

        /// <summary>
        /// Adds zero to both the general and the desktop completion counters for each primed pair.
        /// </summary>
        private static void PrimeDesktopCompletions()
        {
            foreach (var (operation, outcomes) in DesktopPrimedCompletions)
            {
                foreach (var outcome in outcomes)
                {
                    var tags = CompletionTags(operation, outcome);
                    Safe(() => Completed.Add(0, tags));
                    Safe(() => DesktopCompleted.Add(0, tags));
                }
            }
        }

        /// <summary>
        /// Example: "interrupted" gives outcome=failure with error.type=interrupted, while
        /// "success" gives only outcome=success.
        /// </summary>
        private static TagList CompletionTags(string operation, string outcome)
        {
            var canonical = CanonicalOutcome(outcome);
            var tags = new TagList(Tags(operation)) { { "outcome", canonical } };
            if (canonical == "failure")
                tags.Add("error.type", outcome);
            return tags;
        }

        /// <summary>
        /// Builds a new array on every call, so callers can safely add tags to it.
        /// </summary>
        private static KeyValuePair<string, object>[] Tags(string operation) =>
            new[] { new KeyValuePair<string, object>("operation", operation) };

        public static Operation Start(string name, ILogger logger, string auditId = null, string phase = null, OperationContext context = null, bool background = false, long? websiteAuditCrawlId = null) =>
            _enabled ? new Operation(name, logger, auditId, phase, context, background, websiteAuditCrawlId) : null;

        public static void RecordStartup(double seconds, ILogger logger)
        {
            if (!_enabled)
                return;

            var tags = CompletionTags("startup", "success");
            // Backdating the start by the given seconds makes the span cover the startup time that
            // was measured elsewhere.
            using var activity = DesktopSource.StartActivity("desktop.startup", ActivityKind.Internal);
            activity?.SetStartTime(DateTime.UtcNow.AddSeconds(-seconds));
            activity?.SetTag("outcome", "success");
            Safe(() => Duration.Record(seconds, tags));
            if (_desktop)
                Safe(() => DesktopDuration.Record(seconds, tags));
            Safe(() => Completed.Add(1, tags));
            if (_desktop)
            {
                Safe(() => DesktopCompleted.Add(1, tags));
                PrimeDesktopCompletions();
            }
            logger.Information("Desktop lifecycle {DesktopEvent}: {DurationSeconds}s", "backend_ready", seconds);
        }

        /// <summary>
        /// Any outcome other than these two, including "paused" or "unknown", becomes "failure".
        /// </summary>
        internal static string CanonicalOutcome(string outcome) =>
            outcome is "success" or "cancelled" ? outcome : "failure";

        /// <summary>
        /// Swallows every exception so that telemetry failures never reach the calling code.
        /// </summary>
        private static void Safe(Action action)
        {
            try { action(); }
            catch (Exception) { }
        }

        /// <summary>
        /// A single tracked unit of work; _gate serializes Finish, Progress and Dispose.
        /// </summary>
        public sealed class Operation : IDisposable
        {
            private readonly object _gate = new();
            private readonly long _started = Stopwatch.GetTimestamp();
            private readonly Activity _activity;
            private readonly IDisposable _logContext;
            private readonly ILogger _logger;
            private readonly Activity _previous;
            private readonly long? _websiteAuditCrawlId;
            private readonly string _phase;
            /// <summary>
            /// Set at construction, so ProgressAge counts from the start until pages first advance.
            /// </summary>
            private long _lastProgress = Stopwatch.GetTimestamp();
            /// <summary>
            /// A value of zero means no progress report has been logged yet; this also decides
            /// whether crawled pages get counted.
            /// </summary>
            private long _lastReport;
            private long _pages;
            private long _queue;
            private string _outcome = "unknown";
            private bool _disposed;

            public string Name { get; }
            public long Queue => Interlocked.Read(ref _queue);
            public double ProgressAge => Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastProgress)).TotalSeconds;

            internal Operation(string name, ILogger logger, string auditId, string phase, OperationContext context, bool background, long? websiteAuditCrawlId)
            {
                // Unknown names collapse to "operation", so the Name tag only ever takes one of
                // five values.
                Name = name is "audit" or "audit.phase" or "export" or "import" ? name : "operation";
                _logger = logger.ForContext(GetType());
                context ??= background ? new OperationContext() : OperationContext.Capture(null);
                // Falls back to a new GUID in "N" format, which is 32 hex digits with no hyphens.
                var operationId = context.OperationId ?? Guid.NewGuid().ToString("N");
                auditId ??= context.AuditId;
                _websiteAuditCrawlId = websiteAuditCrawlId;
                _phase = phase;

                var enrichers = new List<Serilog.Core.Enrichers.PropertyEnricher> { new("dalrotix.operation.id", operationId) };
                if (auditId != null)
                    enrichers.Add(new("audit.id", auditId));
                var sources = _desktop ? DesktopSource : Source;
                // Saved so Dispose can put the ambient Activity back, even after background work
                // cleared it.
                var previous = Activity.Current;
                _previous = previous;

                // Background work must not adopt whatever Activity happens to be ambient.
                if (background)
                    Activity.Current = null;
                try
                {
                    // Background work starts a root span and links to the captured trace context;
                    // other work uses the previous ambient activity as its parent.
                    _activity = sources.StartActivity(
                        (_desktop ? "desktop." : "dalrotix.") + Name, ActivityKind.Internal,
                        background ? default : previous?.Context ?? default,
                        links: background && context.TraceContext is { } traceContext ? new[] { new ActivityLink(traceContext) } : null);
                }
                catch (Exception) { }
                finally
                {
                    // StartActivity returns null when no listener samples it, so the ambient
                    // Activity is restored by hand in that case.
                    if (_activity == null)
                        Activity.Current = background ? null : previous;
                }
                _activity?.SetTag("dalrotix.operation.id", operationId);
                _activity?.SetTag("audit.id", auditId);
                _activity?.SetTag("audit.phase", phase);
                // Context attributes go both onto log enrichers and onto activity tags.
                foreach (var (key, value) in context.Attributes())
                {
                    enrichers.Add(new(key, value));
                    _activity?.SetTag(key, value);
                }

                // Applies these properties to log events in this async flow until Dispose pops
                // them.
                _logContext = LogContext.Push(enrichers.ToArray());
                // From here on, this operation appears in the gauges.
                Running.TryAdd(this, 0);
                Safe(() => EventLogger("started").Information("Operation {OperationEvent} {Operation} {WebsiteAuditCrawlId} {Phase}",
                    "started", Name, websiteAuditCrawlId, phase));
            }

            private ILogger EventLogger(string eventName) => _desktop
                ? _logger.ForContext("DesktopEvent", eventName)
                : _logger;

            /// <summary>
            /// Once "error", "cancelled" or "interrupted" has been stored, later calls are ignored;
            /// other outcomes can be overwritten. Example: Finish("error") followed by
            /// Finish("success") keeps "error". If Finish is never called, the outcome stays
            /// "unknown" and counts as a failure.
            /// </summary>
            public void Finish(string outcome)
            {
                lock (_gate)
                {
                    if (_disposed)
                        return;
                    if (_outcome is "error" or "cancelled" or "interrupted")
                        return;
                    _outcome = outcome;
                    if (outcome == "error")
                        _activity?.SetStatus(ActivityStatusCode.Error);
                }
            }

            public void Progress(long pages, long queued)
            {
                lock (_gate)
                {
                    if (_disposed)
                        return;
                    if (pages > _pages)
                    {
                        // The first report only sets a baseline. Example: Progress(100, 5) counts
                        // nothing and stores 100; a later Progress(130, 2) adds 30 to the crawled
                        // counter.
                        if (_lastReport != 0)
                        {
                            Safe(() => Crawled.Add(pages - _pages, Tags("audit")));
                            if (_desktop)
                                Safe(() => DesktopCrawled.Add(pages - _pages, Tags("audit")));
                        }
                        _lastProgress = Stopwatch.GetTimestamp();
                    }
                    // The page count never goes backward, and a negative queue is clamped to 0.
                    _pages = Math.Max(_pages, pages);
                    // Written under the lock, but the gauges read it through Interlocked.Read on
                    // the Queue property.
                    _queue = Math.Max(0, queued);
                    // Logs on the first call and then at most once every 30 seconds; calls in
                    // between only update state.
                    if (_lastReport == 0 || Stopwatch.GetElapsedTime(_lastReport).TotalSeconds >= 30)
                    {
                        _lastReport = Stopwatch.GetTimestamp();
                        Safe(() => EventLogger("progress").Information("Audit {OperationEvent} {WebsiteAuditCrawlId}: {Pages} pages, {Queued} queued",
                            "progress", _websiteAuditCrawlId, pages, _queue));
                    }
                }
            }

            /// <summary>
            /// Safe to call more than once; only the first call records metrics.
            /// </summary>
            public void Dispose()
            {
                lock (_gate)
                {
                    if (_disposed)
                        return;
                    _disposed = true;
                    Running.TryRemove(this, out _);
                    var seconds = Stopwatch.GetElapsedTime(_started).TotalSeconds;
                    var tags = CompletionTags(Name, _outcome);
                    Safe(() => Duration.Record(seconds, tags));
                    if (_desktop)
                        Safe(() => DesktopDuration.Record(seconds, tags));
                    Safe(() => Completed.Add(1, tags));
                    if (_desktop)
                        Safe(() => DesktopCompleted.Add(1, tags));
                    // Copies the outcome and error.type onto the activity, skipping "operation".
                    foreach (var tag in tags)
                        if (tag.Key != "operation")
                            _activity?.SetTag(tag.Key, tag.Value);
                    Safe(() => EventLogger("finished").Write(_outcome == "error" ? LogEventLevel.Error : LogEventLevel.Information,
                        "Operation {OperationEvent} {Operation} {WebsiteAuditCrawlId} {Phase}: {Outcome} in {DurationSeconds}s", "finished",
                        Name, _websiteAuditCrawlId, _phase, _outcome, seconds));
                    // The context is popped only after the "finished" event, so that event still
                    // carries the operation's properties.
                    _logContext?.Dispose();
                    Safe(() => _activity?.Dispose());
                    // Restore the ambient Activity we may have cleared for background work.
                    Activity.Current = _previous;
                }
            }
        }
    }
}
