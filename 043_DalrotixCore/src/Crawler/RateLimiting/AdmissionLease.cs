namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Opaque token proving that one request currently owns congestion capacity.
/// </summary>
public sealed record AdmissionLease(
    Guid AttemptId,
    RateLimitRetryKey Key,
    string Uri,
    bool IsInternal,
    RateLimitAttemptKind Kind,
    int Generation,
    int AttemptNumber);
