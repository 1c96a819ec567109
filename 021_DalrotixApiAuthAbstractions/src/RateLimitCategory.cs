namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Quota band selected by namespace/endpoint metadata.
/// </summary>
public enum RateLimitCategory
{
    /// <summary>
    /// Selected per method through RequiresScopeAttribute to pick the quota band.
    /// </summary>
    Lightweight,
    DataHeavy,
    Mutation,
    Analysis
}
