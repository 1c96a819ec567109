using Microsoft.AspNetCore;

using OpenIddict.Server;

using Dalrotix.Api.Auth.Abstractions;

using static OpenIddict.Server.OpenIddictServerEvents;
using static OpenIddict.Server.OpenIddictServerHandlers;

namespace Dalrotix.Api.Auth.OpenIddict;

/// <summary>
/// Relay/hybrid per-request metadata rebasing: overrides the discovery document's issuer and endpoint hosts with
/// this machine's own host (<see cref="IRelayHostProvider.GetPerMachineHost" />) when the server's issuer is the
/// relay's public origin and the request carries the relay's forwarding header. Every other request keeps
/// OpenIddict's unmodified document.
/// </summary>
/// <remarks>
/// Only the authority of each endpoint already present is replaced; its path and query are kept.
/// <see cref="IRelayHostProvider.GetPerMachineHost" /> may return nothing yet, in which case nothing is rewritten.
/// </remarks>
public sealed class DiscoveryMetadataHandler(IRelayHostProvider? relayHostProvider = null) : IOpenIddictServerHandler<HandleConfigurationRequestContext>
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
    /// Gets this handler's descriptor, ordered after OpenIddict's additional-metadata handler.
    /// </summary>
    public static OpenIddictServerHandlerDescriptor Descriptor { get; } = OpenIddictServerHandlerDescriptor.CreateBuilder<HandleConfigurationRequestContext>()
        .UseScopedHandler<DiscoveryMetadataHandler>()
        .SetOrder(Discovery.AttachAdditionalMetadata.Descriptor.Order + 1000)
        .Build();

    /// <inheritdoc />
    public ValueTask HandleAsync(HandleConfigurationRequestContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Only changes anything on a machine with a relay host provider, for a relay-forwarded request to the
        // relay's own origin.
        if (ResolveRelayBaseUri(context) is { } baseUri)
        {
            // The issuer itself must be rebased too, since clients compare the discovery issuer
            // with token and response issuers from this same host.
            context.Issuer = baseUri;
            // Only endpoints OpenIddict already set are rebased; RebaseHost leaves a null endpoint
            // null, so no endpoint is advertised that wasn't before.
            context.AuthorizationEndpoint = RebaseHost(context.AuthorizationEndpoint, baseUri);
            context.TokenEndpoint = RebaseHost(context.TokenEndpoint, baseUri);
            context.DeviceAuthorizationEndpoint = RebaseHost(context.DeviceAuthorizationEndpoint, baseUri);
            context.RevocationEndpoint = RebaseHost(context.RevocationEndpoint, baseUri);
            context.JsonWebKeySetEndpoint = RebaseHost(context.JsonWebKeySetEndpoint, baseUri);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Keeps an already-present endpoint's own path and query while swapping its authority for this machine's own host.
    /// </summary>
    private static Uri? RebaseHost(Uri? endpoint, Uri baseUri) => endpoint is null ? null : new Uri(baseUri, endpoint.PathAndQuery);

    /// <summary>
    /// Resolves the host this machine should report, or <see langword="null" /> for "not this path at all".
    /// </summary>
    private Uri? ResolveRelayBaseUri(HandleConfigurationRequestContext context)
    {
        if (relayHostProvider is null)
        {
            return null; // standalone - no relay host provider wired.
        }

        var issuer = context.Options.Issuer;
        if (issuer is null || !string.Equals(issuer.AbsoluteUri, RelayPublicOrigin, StringComparison.Ordinal))
        {
            return null; // not a request to the relay's public origin at all.
        }

        // Null outside an ASP.NET Core host, in which case the document stays unmodified.
        var request = OpenIddictServerAspNetCoreHelpers.GetHttpRequest(context.Transaction);
        if (request is null || !request.Headers.ContainsKey(RelayProofHeader))
        {
            return null; // not forwarded by the relay - a direct request straight here.
        }

        var host = relayHostProvider.GetPerMachineHost();
        // An empty or null host means the machine's host is not known yet, and the default
        // document is served instead of a half-rebased one.
        return string.IsNullOrEmpty(host) ? null : new Uri($"https://{host}/", UriKind.Absolute);
    }
}
