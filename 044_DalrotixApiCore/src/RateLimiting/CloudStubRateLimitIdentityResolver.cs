using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Resolves the principal for cloud api requests prior to caller authentication.
/// </summary>
public sealed class CloudStubRateLimitIdentityResolver : IRateLimitIdentityResolver
{
	public const string DefaultSubjectId = "cloud-default";

	/// <summary>
	/// Every cloud request shares this one subject and tier until caller authentication replaces
	/// the resolver.
	/// </summary>
	public const ApiRateLimitTier DefaultTier = ApiRateLimitTier.Standard;

	private readonly TimeProvider _timeProvider;

	/// <summary>
	/// Initializes a new instance of the <see cref="CloudStubRateLimitIdentityResolver" /> class.
	/// </summary>
	/// <param name="timeProvider">The time provider used for period boundaries.</param>
	public CloudStubRateLimitIdentityResolver(TimeProvider timeProvider)
	{
		_timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
	}

	/// <inheritdoc />
	public ValueTask<RateLimitPrincipal> ResolveAsync(CancellationToken cancellationToken)
	{
		var now = _timeProvider.GetUtcNow();

		// The period starts at midnight UTC on the first of the current month; for example,
		// 2025-03-17T14:00Z maps to 2025-03-01T00:00Z, the key the quota store counts against.
		var periodStart = new DateTimeOffset(
			now.Year,
			now.Month,
			1,
			0,
			0,
			0,
			TimeSpan.Zero);

		return ValueTask.FromResult(
			new RateLimitPrincipal(DefaultSubjectId, DefaultTier, periodStart));
	}
}
