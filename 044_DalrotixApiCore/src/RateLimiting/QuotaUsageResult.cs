namespace Dalrotix.Api.Core.RateLimiting;

/// <summary>
/// Result of counting a quota-metered call for a principal's current period.
/// </summary>
/// <param name="Count">The call count for the period after the current call is recorded.</param>
/// <param name="Allowance">The per-period allowance the count is evaluated against.</param>
/// <param name="IsExceeded"><c>true</c> when <paramref name="Count" /> has crossed <paramref name="Allowance" />.</param>
public readonly record struct QuotaUsageResult(long Count, long Allowance, bool IsExceeded);
