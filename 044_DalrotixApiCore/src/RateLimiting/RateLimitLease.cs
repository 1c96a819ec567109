using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// The outcome of a rate-limit admission. A successful lease holds the inner limiter leases and releases them on disposal; a rejection carries the reason and retry hint.
/// </summary>
public sealed class RateLimitLease :
    IAsyncDisposable
{
    /// <summary>
    /// Shared admitted lease with no inner leases; disposing it does nothing, so it can be handed
    /// out any number of times.
    /// </summary>
    public static RateLimitLease Acquired { get; } = new(
        isAcquired: true,
        reason: RateLimitReason.None,
        retryAfter: default,
        Array.Empty<System.Threading.RateLimiting.RateLimitLease>());

    /// <summary>
    /// The list is kept as given rather than copied; the caller must not reuse or dispose these
    /// inner leases itself.
    /// </summary>
    public static RateLimitLease AcquiredWith(IReadOnlyList<System.Threading.RateLimiting.RateLimitLease> innerLeases)
    {
        ArgumentNullException.ThrowIfNull(innerLeases);

        return new RateLimitLease(
            isAcquired: true,
            reason: RateLimitReason.None,
            retryAfter: default,
            innerLeases);
    }

    private readonly IReadOnlyList<System.Threading.RateLimiting.RateLimitLease> _innerLeases;

    private RateLimitLease(
        bool isAcquired,
        RateLimitReason reason,
        TimeSpan? retryAfter,
        IReadOnlyList<System.Threading.RateLimiting.RateLimitLease> innerLeases)
    {
        IsAcquired = isAcquired;
        Reason = reason;
        RetryAfter = retryAfter;
        _innerLeases = innerLeases;
    }

    /// <summary>
    /// Whether the request was admitted.
    /// </summary>
    public bool IsAcquired { get; }

    /// <summary>
    /// Why the request was rejected. <see cref="RateLimitReason.None"/> when acquired.
    /// </summary>
    public RateLimitReason Reason { get; }

    /// <summary>
    /// How long to wait before retrying, when the rejection carries a hint.
    /// </summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// A rejection owns no inner leases, so disposing it is a no-op and callers may dispose every
    /// outcome uniformly.
    /// </summary>
    public static RateLimitLease Rejected(
        RateLimitReason reason,
        TimeSpan? retryAfter = null)
        => new(isAcquired: false, reason: reason, retryAfter: retryAfter, innerLeases: Array.Empty<System.Threading.RateLimiting.RateLimitLease>());

    /// <summary>
    /// Releases the inner limiter leases.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Disposing twice disposes each inner lease twice; nothing here tracks whether release
        // already happened.
        foreach (System.Threading.RateLimiting.RateLimitLease lease in _innerLeases)
        {
            lease.Dispose();
        }

        return ValueTask.CompletedTask;
    }
}
