namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// API/MCP quota decisions driven by the current user's tier and the
/// <see cref="RateLimitCategory"/> of the call.
/// </summary>
public interface ITierQuotaService
{
    /// <summary>
    /// Checks only; usage is recorded through RecordAsync.
    /// </summary>
    ValueTask<QuotaDecision> CheckAsync(AuthContext context, RateLimitCategory category, CancellationToken cancellationToken);

    /// <summary>
    /// Kept apart from CheckAsync so a check alone does not count as usage.
    /// </summary>
    ValueTask RecordAsync(AuthContext context, RateLimitCategory category, CancellationToken cancellationToken);
}
