namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Evaluates whether the current auth context may invoke a tool or endpoint.
/// </summary>
public interface IScopeAuthorizer
{
    bool HasScope(AuthContext context, string requiredScope);

    /// <summary>
    /// A minimum tier implies the ranking declared in AccessTier.
    /// </summary>
    bool HasTier(AuthContext context, AccessTier minimumTier);
}
