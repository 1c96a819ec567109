/*
 * Binds the OAuth client list from the ApiAuth:OAuthClients section; the list defaults to empty
 * when nothing is bound.
 */
namespace Dalrotix.Api.Auth.OpenIddict;

public sealed class OAuthClientsOptions
{
    public const string SectionName = "ApiAuth:OAuthClients";

    public IReadOnlyList<OAuthClientOptions> Clients { get; set; } = Array.Empty<OAuthClientOptions>();
}
