using Serilog.Events;

namespace Dalrotix.Core.Google;

/// <summary>
/// Chooses the level a failed Google API call is logged at: the errors Google asks callers to retry (rate and quota
/// limits, back-end failures) are Warnings, the rest Errors.
/// </summary>
internal static class GoogleApiErrorLogLevel
{
    private static readonly string[] RetryableReasons =
    [
        "rateLimitExceeded", "userRateLimitExceeded", "quotaExceeded", "RESOURCE_EXHAUSTED", "backendError", "UNAVAILABLE"
    ];

    internal static LogEventLevel For(int statusCode, string body)
    {
        if (statusCode is 429 or 500 or 502 or 503 or 504)
        {
            return LogEventLevel.Warning;
        }

        // Google reports its usage limits as 403 with the reason in the body.
        if (statusCode == 403 && !string.IsNullOrEmpty(body) &&
            RetryableReasons.Any(reason => body.Contains(reason, StringComparison.Ordinal)))
        {
            return LogEventLevel.Warning;
        }

        return LogEventLevel.Error;
    }

    internal static string ReadBody(StreamReader reader) => reader.ReadToEnd();
}
