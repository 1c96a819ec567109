using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using static OpenIddict.Abstractions.OpenIddictConstants;
using static OpenIddict.Server.OpenIddictServerEvents;

namespace Dalrotix.Api.Auth.OpenIddict;

/// <summary>
/// Builds the server identity at <c>/connect/token</c>: a client-credentials machine-to-machine client gets a synthetic
/// identity (its <c>sub</c> is the client id); the authorization-code, refresh-token and device-code paths re-emit the
/// identity already built for them. Claims go to the access token only.
/// </summary>
public sealed class TokenRequestHandler : IOpenIddictServerHandler<HandleTokenRequestContext>
{
    /// <summary>
    /// Registered as a singleton, so the handler must keep no per-request state.
    /// </summary>
    public static OpenIddictServerHandlerDescriptor Descriptor { get; } =
        OpenIddictServerHandlerDescriptor.CreateBuilder<HandleTokenRequestContext>()
            .UseSingletonHandler<TokenRequestHandler>()
            .Build();

    public ValueTask HandleAsync(HandleTokenRequestContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Checked first, because a client-credentials request has no code, refresh or device
        // principal to reuse.
        if (context.Request.IsClientCredentialsGrantType())
        {
            // No end user: this is a machine-to-machine token. The identity is the client itself — its `sub` is the client id —
            // and it carries the scopes and resources of the request.
            var identity = new ClaimsIdentity(TokenValidationParameters.DefaultAuthenticationType, Claims.Name, Claims.Role);
            // A request with no ClientId leaves the subject unset.
            identity.SetClaim(Claims.Subject, context.Request.ClientId);
            var principal = new ClaimsPrincipal(identity);
            principal.SetScopes(context.Request.GetScopes());
            principal.SetResources(context.Request.GetResources());
            // Every claim is sent to the access token only and never into an identity token.
            principal.SetDestinations(static _ => new[] { Destinations.AccessToken });
            context.Principal = principal;
            return default;
        }

        // The first non-null principal wins; if all three are null, no principal is set here.
        var existing = context.AuthorizationCodePrincipal ?? context.RefreshTokenPrincipal ?? context.DeviceCodePrincipal;
        if (existing is not null)
        {
            // This overwrites any destinations already on the reused principal's claims, so they
            // reach only the access token.
            existing.SetDestinations(static _ => new[] { Destinations.AccessToken });
            context.Principal = existing;
        }

        return default;
    }
}
