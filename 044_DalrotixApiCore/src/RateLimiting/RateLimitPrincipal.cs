using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// A resolved caller with its admission subject, tier, and consumption-period start.
/// </summary>
/// <param name="SubjectId">The admission subject every transport charges.</param>
/// <param name="Tier">The subscription tier.</param>
/// <param name="PeriodStart">The consumption-quota period start.</param>
public sealed record RateLimitPrincipal(
    string SubjectId,
    ApiRateLimitTier Tier,
    DateTimeOffset PeriodStart);
