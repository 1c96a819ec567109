namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Client-owned, non-persistent retry/recovery descriptor. It deliberately does
/// not reference HtmlVersion, PageObject, AddressManager, or SQLite.
/// </summary>
public sealed record RateLimitRetryDescriptor
{
    public required RateLimitRetryKey Key { get; init; }

    public required string Uri { get; init; }

    /// <summary>Deterministic owner-assigned original discovery ordinal.</summary>
    public long Sequence { get; init; }

    public string? Source { get; init; }

    public string? ParentUri { get; init; }

    public int Depth { get; init; }

    /// <summary>
    /// Descriptors default to internal and must be marked otherwise explicitly.
    /// </summary>
    public bool IsInternal { get; init; } = true;

    public bool IsRoot { get; init; }

    public string? RedirectChainSummary { get; init; }

    /// <summary>
    /// A new descriptor starts as Pending unless an initializer sets another state.
    /// </summary>
    public RateLimitRetryState State { get; init; } = RateLimitRetryState.Pending;

    public Guid? AttemptId { get; init; }

    public int AttemptCount { get; init; }

    /// <summary>
    /// Counted apart from AttemptCount so 429 responses and transport failures can be told apart
    /// per address.
    /// </summary>
    public int Internal429Count { get; init; }

    public int TransportFailureCount { get; init; }

    public string? LastResponseSummary { get; init; }

    /// <summary>
    /// Null means the address has no earliest retry time set.
    /// </summary>
    public DateTimeOffset? NotBeforeUtc { get; init; }

    public DateTimeOffset FirstObservedUtc { get; init; }
}
