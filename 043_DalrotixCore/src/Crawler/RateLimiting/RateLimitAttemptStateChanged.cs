using System;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Immutable message published for every durable attempt-lifecycle transition.
/// </summary>
/// <param name="Key">Durable logical attempt identity.</param>
/// <param name="Url">Normalised URL for the transition.</param>
/// <param name="WorkState">Durable work state after the transition.</param>
/// <param name="AttemptNumber">Monotonic attempt number.</param>
/// <param name="RowRevision">Durable row revision written by the storage transition.</param>
/// <param name="AttemptKind">Normal first-claim vs delayed retry work.</param>
/// <param name="WaitingReason">Optional scheduler wait reason.</param>
/// <param name="RetryDeadlineUtc">Parked-until deadline.</param>
/// <param name="PreviousHttpStatus">Previous HTTP status that requested throttling.</param>
/// <param name="CrawlDepth">Crawl depth associated with this URL.</param>
/// <param name="Source">Original URI discovery source.</param>
public sealed record RateLimitAttemptStateChanged(
    RateLimitRetryKey Key,
    string Url,
    RateLimitAttemptWorkState WorkState,
    int AttemptNumber,
    long RowRevision,
    RateLimitAttemptKind AttemptKind = RateLimitAttemptKind.Ordinary,
    string WaitingReason = null,
    DateTimeOffset? RetryDeadlineUtc = null,
    int? PreviousHttpStatus = null,
    int CrawlDepth = 0,
    UriSource Source = UriSource.Unknown
)
{
    /// <summary>
    /// Gets the operator-facing logical key for logs and telemetry.
    /// </summary>
    public string LogicalKey => Key.ToString();
}
