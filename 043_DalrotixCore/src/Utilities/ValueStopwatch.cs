using System.Diagnostics;
using Serilog;

namespace Dalrotix.Core.Utilities;

/// <summary>
/// An allocation-free stopwatch: a struct holding the start timestamp.
/// </summary>
public readonly struct ValueStopwatch
{
    private readonly long _startTimestamp;

    private ValueStopwatch(long startTimestamp)
    {
        _startTimestamp = startTimestamp;
    }

    public bool IsActive => _startTimestamp != 0;

    public static ValueStopwatch StartNew() => new(Stopwatch.GetTimestamp());

    /// <summary>
    /// Throws for a default (never started) instance.
    /// </summary>
    public TimeSpan GetElapsedTime()
    {
        if (!IsActive)
        {
            throw new InvalidOperationException("An uninitialized ValueStopwatch cannot be used to get elapsed time.");
        }

        return Stopwatch.GetElapsedTime(_startTimestamp);
    }

    /// <summary>
    /// Runs the action and logs at Debug how long it took, under the given name.
    /// </summary>
    public static void LogTimeTakenToDebug(ILogger logger, string name, Action action)
    {
        var stopwatch = StartNew();
        action();
        logger.Debug("{Name} took {ElapsedMilliseconds} ms", name, stopwatch.GetElapsedTime().TotalMilliseconds);
    }
}
