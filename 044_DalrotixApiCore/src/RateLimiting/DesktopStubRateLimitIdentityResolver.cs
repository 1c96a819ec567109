using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Resolves a local principal for unauthenticated MCP calls on the desktop binary.
/// </summary>
public sealed class DesktopStubRateLimitIdentityResolver : IRateLimitIdentityResolver
{
	public const string LocalSubjectId = "desktop-local";

	/// <summary>
	/// The desktop binary runs under the Free tier, so its quota allowance and rate rules come from
	/// that tier's config.
	/// </summary>
	public const ApiRateLimitTier LocalTier = ApiRateLimitTier.Free;

	/// <summary>
	/// Initializes a new instance of the <see cref="DesktopStubRateLimitIdentityResolver" /> class.
	/// </summary>
	/// <param name="timeProvider">The time provider whose current UTC time defines the calendar-month counting period.</param>
	public DesktopStubRateLimitIdentityResolver(TimeProvider timeProvider)
	{
		_timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
	}

	/// <summary>
	/// Resolves the singleton local principal with the calendar-month counting period containing the current UTC time.
	/// </summary>
	public ValueTask<RateLimitPrincipal> ResolveAsync(CancellationToken cancellationToken)
	{
		var now = _timeProvider.GetUtcNow();

		// The calendar month is taken from UTC rather than local time, so a desktop near midnight
		// on the last day rolls over on the UTC boundary.
		var periodStart = new DateTimeOffset(
			now.Year,
			now.Month,
			1,
			0,
			0,
			0,
			TimeSpan.Zero);

		return ValueTask.FromResult(
			new RateLimitPrincipal(LocalSubjectId, LocalTier, periodStart));
	}

	private readonly TimeProvider _timeProvider;
}
