using System.Globalization;

namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// A parsed Retry-After header: its kind and, for <see cref="RetryAfterKind.Delay"/>, the delay from receipt.
/// </summary>
public readonly record struct RetryAfterResult(RetryAfterKind Kind, TimeSpan Delay)
{
    public bool IsDelay => Kind == RetryAfterKind.Delay;
}

/// <summary>
/// Parses Retry-After values (RFC 9110 10.2.3): delay-seconds or an HTTP-date taken relative to the receipt time.
/// </summary>
public static class RetryAfterParser
{
    /// <summary>The largest recovery budget <see cref="RateLimitRecoveryPolicy"/> accepts; a longer delay can never be honoured.</summary>
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(1800);

    public static RetryAfterResult Parse(IReadOnlyList<string> values, DateTimeOffset receiptUtc)
    {
        // The header is single-valued; a missing, repeated or unreadable value is Invalid.
        if (values is not { Count: 1 } || string.IsNullOrWhiteSpace(values[0]))
        {
            return default;
        }

        var value = values[0].Trim();
        TimeSpan delay;
        if (value.All(char.IsAsciiDigit))
        {
            delay = long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds) && seconds <= MaxDelay.TotalSeconds
                ? TimeSpan.FromSeconds(seconds)
                : TimeSpan.MaxValue;
        }
        else if (DateTimeOffset.TryParseExact(value, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
        {
            // A date already passed means retry at once.
            delay = date <= receiptUtc ? TimeSpan.Zero : date - receiptUtc;
        }
        else
        {
            return default;
        }

        return delay > MaxDelay
            ? new RetryAfterResult(RetryAfterKind.BeyondBudget, TimeSpan.Zero)
            : new RetryAfterResult(RetryAfterKind.Delay, delay);
    }
}
