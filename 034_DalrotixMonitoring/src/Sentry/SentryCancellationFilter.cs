/*
 * Flags a Serilog event as benign when its exception is an OperationCanceledException, subclasses
 * included.
 */
using Serilog.Events;

namespace Dalrotix.Monitoring.Sentry
{
    internal static class SentryCancellationFilter
    {
        public static bool IsBenignCancellation(LogEvent logEvent)
        {
            return logEvent.Exception is System.OperationCanceledException;
        }
    }
}
