using Serilog.Events;

namespace Dalrotix.Monitoring.Logging;

public static class BrowserEventFilter
{
    public const string ChromeLaunchPropertyName = "ChromeLaunch";

    private static readonly string[] BrowserSourceContextPrefixes =
    [
        "Dalrotix.Core.Chrome.",
        "PuppeteerSharp.",
        "PuppeteerSharpStealth."
    ];

    private const int MaxChainDepth = 16;
    private const string PuppeteerNamespacePrefix = "PuppeteerSharp";

    /// <summary>
    /// True when the event originates from browser automation or Chrome launch:
    /// either its source context lies under a known browser namespace, or its
    /// exception chain includes a PuppeteerSharp type. Warning-level and higher Chrome
    /// launch diagnostics are retained because a failed launch is infrastructure loss,
    /// not noisy browser automation.
    /// </summary>
    internal static bool IsExcluded(LogEvent logEvent)
    {
        // Checked first so a Warning or worse launch event is kept even when its source context or
        // exception would exclude it.
        if (logEvent.Level >= LogEventLevel.Warning && IsChromeLaunch(logEvent))
        {
            return false;
        }

        if (HasException<OutOfMemoryException>(logEvent.Exception, 0))
        {
            // Retain only the infrastructure-fatal browser-process signal; ordinary
            // PuppeteerSharp launch and navigation exceptions remain excluded.
            return false;
        }

        return IsBrowserSourceContext(logEvent) || HasPuppeteerException(logEvent.Exception, 0);
    }

    private static bool IsChromeLaunch(LogEvent logEvent)
    {
        return logEvent.Properties.TryGetValue(ChromeLaunchPropertyName, out var value)
               && value is ScalarValue { Value: bool chromeLaunch }
               && chromeLaunch;
    }

    private static bool IsBrowserSourceContext(LogEvent logEvent)
    {
        if (!logEvent.Properties.TryGetValue("SourceContext", out var value)
            || value is not ScalarValue { Value: string sourceContext })
        {
            return false;
        }

        foreach (var prefix in BrowserSourceContextPrefixes)
        {
            if (sourceContext.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasPuppeteerException(Exception? exception, int depth)
    {
        return AnyInChain(exception, depth,
            e => e.GetType().Namespace?.StartsWith(PuppeteerNamespacePrefix, StringComparison.Ordinal) ?? false);
    }

    private static bool HasException<T>(Exception? exception, int depth) where T : Exception
    {
        return AnyInChain(exception, depth, e => e is T);
    }

    private static bool AnyInChain(Exception? exception, int depth, Func<Exception, bool> match)
    {
        var current = exception;
        // Depth is capped at 16 so a cyclic or very deep inner chain cannot loop without end.
        while (current != null && depth < MaxChainDepth)
        {
            if (match(current))
            {
                return true;
            }

            if (current is AggregateException aggregate)
            {
                // An aggregate branches into all its inner exceptions; its own InnerException is
                // not walked again.
                return aggregate.InnerExceptions.Any(inner => AnyInChain(inner, depth + 1, match));
            }

            current = current.InnerException;
            depth++;
        }

        return false;
    }
}
