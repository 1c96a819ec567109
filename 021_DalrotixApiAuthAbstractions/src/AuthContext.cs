namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Full auth context placed on <c>HttpContext.Items</c> by <c>AuthMiddleware</c>.
/// Handlers can resolve this without knowing whether the identity came from OIDC or an API key.
/// </summary>
public sealed record AuthContext(AuthPrincipal Principal, LicenseSnapshot License)
{
    /// <summary>The key under which <c>AuthMiddleware</c> stores this in <c>HttpContext.Items</c>.</summary>
    public const string HttpContextItemKey = "Dalrotix.Auth.AuthContext";
}
