using Serilog.Core;
using Serilog.Events;

namespace Dalrotix.Monitoring.Logging.Masking;

/// Swaps the event's exception for a masked stand-in that preserves the original exception type
/// and masks the rendered message and call stack.
internal sealed class ExceptionMaskingSink : ILogEventSink
{
    private readonly ILogEventSink _inner;

    public ExceptionMaskingSink(ILogEventSink inner) => _inner = inner;

    /// Wraps the supplied sink with exception masking.
    public static ILogEventSink Wrap(ILogEventSink inner) => new ExceptionMaskingSink(inner);

    public void Emit(LogEvent logEvent)
    {
        // Events without an exception are passed on as the same instance.
        _inner.Emit(
            logEvent.Exception == null
                ? logEvent
                : WithMaskedException(logEvent));
    }

    internal static LogEvent WithMaskedException(LogEvent logEvent)
    {
        // A new event is built because the exception cannot be replaced in place. Properties are
        // rewrapped around the same values, and a missing trace or span id becomes the default id.
        return new LogEvent(
            logEvent.Timestamp,
            logEvent.Level,
            new MaskedException(logEvent.Exception!),
            logEvent.MessageTemplate,
            logEvent.Properties.Select(property => new LogEventProperty(property.Key, property.Value)),
            logEvent.TraceId.GetValueOrDefault(),
            logEvent.SpanId.GetValueOrDefault());
    }
}

/// Carries the original type and a masked rendering of its message and stack.
internal sealed partial class MaskedException : Exception
{
    private readonly string _rendered;

    /// <summary>
    /// Only the rendered text and the type are carried over. The inner exception, stack trace and
    /// Data of the original are not.
    /// </summary>
    internal MaskedException(Exception original)
        : base(MaskRenderedException(original.ToString()))
    {
        OriginalType = original.GetType();
        _rendered = MaskRenderedException(original.ToString());
    }

    /// <summary>
    /// GetType on this object is always MaskedException, so consumers read the real type here.
    /// </summary>
    public Type OriginalType { get; }

    /// <summary>
    /// Sinks that render ToString receive the text produced by MaskRenderedException, never the
    /// original rendering.
    /// </summary>
    public override string ToString() => _rendered;
}
