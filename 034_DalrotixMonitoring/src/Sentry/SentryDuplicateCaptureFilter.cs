/*
 * Flags Serilog events whose Mechanism property is one of two exact scalar strings.
 */
using Serilog.Events;

namespace Dalrotix.Monitoring.Sentry
{
    internal static class SentryDuplicateCaptureFilter
    {
        public static bool IsCapturedBySdk(LogEvent logEvent)
        {
            // Matching is exact and case-sensitive; a missing property or non-scalar value returns
            // false.
            return logEvent.Properties.TryGetValue("Mechanism", out LogEventPropertyValue? mechanism) &&
                   mechanism is ScalarValue { Value: "UnobservedTaskException" or "AppDomain.UnhandledException" };
        }
    }
}
