namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Creates the per-request auth context for a resolved principal.
/// </summary>
public interface IAuthContextFactory
{
    /// <summary>
    /// Builds the per-request context from an already resolved principal.
    /// </summary>
    AuthContext Create(AuthPrincipal principal);
}
