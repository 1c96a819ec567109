namespace Dalrotix.Core.Crawler.RateLimiting;

/// <summary>
/// Seam over <see cref="Random"/> for reproducible jitter tests.
/// </summary>
public interface IJitterSource
{
	/// <summary>
	/// Inclusive zero-to-max sample. A nonpositive maximum yields zero.
	/// </summary>
	TimeSpan Sample(TimeSpan maxInclusive);
}
