using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth;

/// <summary>Builds the request-scoped <see cref="AuthContext"/> from an authenticated
/// principal and the current licence. The authentication middleware calls this
/// factory and attaches the result to `HttpContext.Items`, where the endpoint
/// filters read it.</summary>
/// <param name="licenseContext">Source of the current licence applied to every
/// request.</param>
public sealed class AuthContextFactory(ILicenseContext licenseContext) : IAuthContextFactory
{
    public AuthContext Create(AuthPrincipal principal)
    {
        ArgumentNullException.ThrowIfNull(principal);
        // The licence is read on every call, so each request carries the licence current when it
        // authenticated, not one cached at startup.
        return new AuthContext(principal, licenseContext.GetCurrent());
    }
}
