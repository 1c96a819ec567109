using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Serilog;

namespace Dalrotix.Common.Logging;

/// <summary>
/// Throttles repeated log events: the first occurrence of an event (its message template, the
/// exception type and an optional key) may be logged, later ones are only counted.
/// LogSuppressedCounts then writes one line per event with how many were held back.
/// <see cref="None"/> suppresses nothing.
/// </summary>
public sealed class RepeatedEventLog
{
    private static readonly ConditionalWeakTable<object, RepeatedEventLog> PerConfiguration = new();

    private readonly bool _suppress;
    private readonly ConcurrentDictionary<(string Template, string? ExceptionType, string? Key), Suppressed> _events = new();

    /// <summary>
    /// Lets every event through and counts nothing.
    /// </summary>
    public static RepeatedEventLog None { get; } = new(suppress: false);

    public RepeatedEventLog() : this(suppress: true)
    {
    }

    private RepeatedEventLog(bool suppress)
    {
        _suppress = suppress;
    }

    /// <summary>
    /// The log shared by everything that runs under one configuration object (one crawl's
    /// IWebsiteAuditorConfiguration).
    /// </summary>
    public static RepeatedEventLog For(object configuration)
    {
        return PerConfiguration.GetValue(configuration, static _ => new RepeatedEventLog());
    }

    /// <summary>
    /// True the first time an event is seen; after that false, and the event is counted against
    /// the logger for LogSuppressedCounts.
    /// </summary>
    public bool ShouldLog(ILogger logger, string template, Exception? exception = null, object? key = null)
    {
        if (!_suppress)
        {
            return true;
        }

        var seen = false;
        var suppressed = _events.AddOrUpdate(
            (template, exception?.GetType().FullName, key?.ToString()),
            _ => new Suppressed(logger),
            (_, existing) =>
            {
                seen = true;
                return existing;
            });

        if (!seen)
        {
            return true;
        }

        suppressed.Logger = logger;
        Interlocked.Increment(ref suppressed.Count);
        return false;
    }

    /// <summary>
    /// Writes how many times each event was held back since the last call, and resets the counts.
    /// </summary>
    public void LogSuppressedCounts()
    {
        foreach (var ((template, exceptionType, key), suppressed) in _events)
        {
            var count = Interlocked.Exchange(ref suppressed.Count, 0);
            if (count > 0)
            {
                suppressed.Logger.Warning("Suppressed {Count} repeats of {Template} ({ExceptionType}, {Key})", count, template, exceptionType, key);
            }
        }
    }

    private sealed class Suppressed
    {
        public Suppressed(ILogger logger)
        {
            Logger = logger;
        }

        public ILogger Logger;
        public int Count;
    }
}
