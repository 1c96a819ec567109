using System.Globalization;

using Dalrotix.Api.Core.RateLimiting;
using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.MCP.RateLimiting;

/// <summary>
/// Formats the human-readable message carried by an MCP rate limit rejection, including the recommended
/// retry time when the guard supplies one.
/// </summary>
public static class McpRateLimitMessage
{
    /// <summary>
    /// Builds the full throttle message for a rejected lease.
    /// </summary>
    /// <param name="lease">The rejected (not acquired) lease.</param>
    /// <returns>A message describing the limit and, when known, when to retry.</returns>
    public static string For(RateLimitLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);

        // Any reason other than InstanceConcurrency or QuotaExceeded, including a value added later, falls back to
        // the generic sentence, so the message is always non-empty.
        string core = lease.Reason switch
        {
            RateLimitReason.InstanceConcurrency
                => "Too many concurrent tool calls on this instance.",
            RateLimitReason.QuotaExceeded
                => "The usage quota for this period has been exhausted.",
            _ => "This tool call was rate limited.",
        };

        if (lease.RetryAfter is { } retryIn)
        {
            // Round up so a sub-second window still yields a positive whole-second value.
            int seconds = Math.Max(1, (int)Math.Ceiling(retryIn.TotalSeconds));
            // Invariant culture keeps the number format stable regardless of the host locale.
            return string.Format(CultureInfo.InvariantCulture, "{0} Retry after {1} second(s).", core, seconds);
        }

        return string.Format(CultureInfo.InvariantCulture, "{0} Retry shortly.", core);
    }
}
