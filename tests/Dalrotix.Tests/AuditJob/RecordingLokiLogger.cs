/*
 * Collects log events in memory so tests can see what the program logged. The public constructor
 * makes a private sink, and the private one gives it to a Serilog logger at Warning and up and
 * exposes its queue as Events.
 */
using System.Collections.Concurrent;
using Dalrotix.Monitoring.Logging;
using Serilog.Events;

namespace Dalrotix.Tests.AuditJob;

/// <summary>The program's logger type, keeping what the program logs at Warning or above.</summary>
public sealed class RecordingLokiLogger : BaseLokiLogger
{
    public RecordingLokiLogger()
        : this(new Sink())
    {
    }

    /// <summary>
    /// The public constructor chains here so that one sink both receives the events and backs
    /// Events.
    /// </summary>
    private RecordingLokiLogger(Sink sink)
        : base(new BaseLokiLogger(new LokiLoggerBuilderOptions { MinimumConsoleLogEventLevel = LogEventLevel.Fatal }),
            new Serilog.LoggerConfiguration().MinimumLevel.Warning().WriteTo.Sink(sink).CreateLogger()) => Events = sink.Events;

    public ConcurrentQueue<LogEvent> Events { get; }

    private sealed class Sink : Serilog.Core.ILogEventSink
    {
        public ConcurrentQueue<LogEvent> Events { get; } = new();

        public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);
    }
}
