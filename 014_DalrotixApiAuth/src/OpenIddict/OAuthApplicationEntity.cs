namespace Dalrotix.Api.Auth.OpenIddict;

/// <summary>
/// Custom OpenIddict application entity mapped to the main-database
/// OAuthApplication table.
/// </summary>
internal sealed partial class OAuthApplicationEntity
{
    /// <summary>
    /// Ids are 32-character hex Guids without dashes, generated on construction.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    public string? ClientType { get; set; }

    public string? ApplicationType { get; set; }

    public string? ConsentType { get; set; }

    public string? DisplayName { get; set; }

    /// <summary>JSON document of culture ⇒ localized display name.</summary>
    public string? DisplayNames { get; set; }

    /// <summary>JSON array of granted endpoint/grant_type/response_type/scope permissions.</summary>
    public string? Permissions { get; set; }

    /// <summary>JSON array of post-logout redirect URIs.</summary>
    public string? PostLogoutRedirectUris { get; set; }

    /// <summary>JSON array of redirect URIs.</summary>
    public string? RedirectUris { get; set; }

    /// <summary>JSON array of requirements (e.g. pkce).</summary>
    public string? Requirements { get; set; }

    /// <summary>JSON object of client settings.</summary>
    public string? Settings { get; set; }

    /// <summary>JSON object of properties carried in tokens.</summary>
    public string? Properties { get; set; }

    /// <summary>JSON Web Key Set document of client public keys.</summary>
    public string? JsonWebKeySet { get; set; }

    /// <summary>ISO-8601 UTC timestamp at which the application was created.</summary>
    public string? CreatedAt { get; set; }
}
