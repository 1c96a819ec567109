namespace Dalrotix.Api.Auth.OpenIddict;

/// <summary>
/// A single OpenIddict client/application registration.
/// </summary>
public sealed class OAuthClientOptions
{
    /// <summary>
    /// Empty by default, so a registration missing a client id still binds without a null.
    /// </summary>
    public string ClientId { get; set; } = "";

    public string? ClientSecret { get; set; }

    /// <summary>
    /// Defaults to an empty list, so a client without redirect URIs needs no null check.
    /// </summary>
    public IReadOnlyList<string> RedirectUris { get; set; } = [];
}
