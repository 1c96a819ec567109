namespace Dalrotix.Core.Crawler;

// Single source of truth for the WorkState strings on the crawled-URL log.
// Asserted as a fixed set by IScheduledUriHashCacheContractTests;
// SqlitePageScheduler.WorkState indexes by these values.
public static class CrawledLogWorkStates
{
	public const string Processing = "Processing";
	public const string Waiting = "Waiting";
	public const string Retrying = "Retrying";
	/// <summary>
	/// The value has a space that the name and RateLimitAttemptWorkState.NotRetried lack, so map to
	/// this constant, never to nameof.
	/// </summary>
	public const string NotRetried = "Not Retried";
}
