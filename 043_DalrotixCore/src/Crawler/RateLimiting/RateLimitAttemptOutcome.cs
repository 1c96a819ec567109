/*
 * Describes how one attempt ended: an HTTP response or a transport failure, cancellation or
 * abandonment. The private constructor means outcomes come only from the four factories.
 */
namespace Dalrotix.Core.Crawler.RateLimiting;

public sealed record RateLimitAttemptOutcome
{
	RateLimitAttemptOutcome(RateLimitAttemptOutcomeKind kind, int statusCode, IReadOnlyList<string> retryAfter, DateTimeOffset receiptUtc)
	{
		Kind = kind;
		StatusCode = statusCode;
		RetryAfterHeaderValues = retryAfter;
		ReceiptUtc = receiptUtc;
	}

	public RateLimitAttemptOutcomeKind Kind { get; }
	public int StatusCode { get; }
	public IReadOnlyList<string> RetryAfterHeaderValues { get; }
	public DateTimeOffset ReceiptUtc { get; }

	/// <summary>
	/// Only HTTP outcomes carry a status code, receipt time and Retry-After values; the values are
	/// null when the caller passes none.
	/// </summary>
	public static RateLimitAttemptOutcome Http(int statusCode, DateTimeOffset receiptUtc, IReadOnlyList<string> retryAfterHeaderValues = null) =>
		new(RateLimitAttemptOutcomeKind.Http, statusCode, retryAfterHeaderValues, receiptUtc);
	/// <summary>
	/// Non-HTTP outcomes have status 0, null header values and a default receipt time.
	/// </summary>
	public static RateLimitAttemptOutcome TransportFailure() => new(RateLimitAttemptOutcomeKind.TransportFailure, 0, null, default);
	public static RateLimitAttemptOutcome Cancelled() => new(RateLimitAttemptOutcomeKind.Cancelled, 0, null, default);
	public static RateLimitAttemptOutcome Abandoned() => new(RateLimitAttemptOutcomeKind.Abandoned, 0, null, default);
}
