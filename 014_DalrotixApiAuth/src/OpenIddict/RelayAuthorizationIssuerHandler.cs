using Microsoft.AspNetCore;

using OpenIddict.Server;

using Dalrotix.Api.Auth.Abstractions;

using static OpenIddict.Server.OpenIddictServerEvents;
using static OpenIddict.Server.OpenIddictServerHandlers;

namespace Dalrotix.Api.Auth.OpenIddict;

/// <summary>
/// Relay/hybrid client-visible <c>iss</c> rebasing: overrides the RFC 9207 <c>iss</c> OpenIddict stamps on an
/// authorization (or error) response with this machine's own host (<see cref="IRelayHostProvider.GetPerMachineHost" />)
/// when the server's issuer is the relay's public origin and the request carries the relay's forwarding header, so the
/// response matches the host reported by <see cref="DiscoveryMetadataHandler"/>.
/// </summary>
public sealed class RelayAuthorizationIssuerHandler(IRelayHostProvider? relayHostProvider = null) : IOpenIddictServerHandler<ApplyAuthorizationResponseContext>
{
    /// <summary>
    /// The request header stamped on a relay forward.
    /// </summary>
    private const string RelayProofHeader = "X-Dalrotix-Relay";

    /// <summary>
    /// The relay's public origin, as the server's issuer reports it.
    /// </summary>
    private const string RelayPublicOrigin = "https://mcp.dalrotix.com/";

    /// <summary>
    /// Gets this handler's descriptor, ordered after OpenIddict's issuer-attaching handler.
    /// </summary>
    public static OpenIddictServerHandlerDescriptor Descriptor { get; } = OpenIddictServerHandlerDescriptor.CreateBuilder<ApplyAuthorizationResponseContext>()
        .UseScopedHandler<RelayAuthorizationIssuerHandler>()
        .SetOrder(Authentication.AttachIssuer.Descriptor.Order + 1000)
        .Build();

    /// <inheritdoc />
    public ValueTask HandleAsync(ApplyAuthorizationResponseContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Only changes anything on a machine with a relay host provider, for a relay-forwarded request to the
        // relay's own origin.
        if (relayHostProvider is not null
            && context.Options.Issuer is { } issuer
            && string.Equals(issuer.AbsoluteUri, RelayPublicOrigin, StringComparison.Ordinal)
            && OpenIddictServerAspNetCoreHelpers.GetHttpRequest(context.Transaction) is { } request
            && request.Headers.ContainsKey(RelayProofHeader))
        {
            // The guard repeats DiscoveryMetadataHandler's three conditions so both rebase on
            // exactly the same requests; if they diverge, iss would not match the discovered
            // issuer.
            var host = relayHostProvider.GetPerMachineHost();
            if (!string.IsNullOrEmpty(host))
            {
                // Built through Uri so the value gets the same trailing-slash form as the issuer
                // DiscoveryMetadataHandler reports; a client comparing iss with the discovered
                // issuer needs the two strings identical.
                context.Response.Iss = new Uri($"https://{host}/", UriKind.Absolute).AbsoluteUri;
            }
        }

        return ValueTask.CompletedTask;
    }
}
