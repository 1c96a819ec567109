namespace Dalrotix.Api.Auth.OpenIddict;

/// <summary>
/// Custom OpenIddict authorization entity mapped to the main-database
/// OAuthAuthorization table. Links a granted set of OAuth scopes for a
/// subject and (optionally) a client application.
/// </summary>
internal sealed class OAuthAuthorizationEntity
{
    /// <summary>
    /// Same 32-character dash-free Guid format as OAuthApplicationEntity.Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Foreign key to OAuthApplication.Id (nullable for orphaned/anonymous flows).</summary>
    public string? ApplicationId { get; set; }

    /// <summary>
    /// Matched by UserCredentialCleanupService, which deletes every authorization whose Subject
    /// equals the user's subject id.
    /// </summary>
    public string? Subject { get; set; }

    /// <summary>Authorization status, e.g. "valid", "revoked", "inactive".</summary>
    public string? Status { get; set; }

    public string? Type { get; set; }

    /// <summary>JSON array of granted scopes.</summary>
    public string? Scopes { get; set; }

    /// <summary>JSON object of properties carried in tokens.</summary>
    public string? Properties { get; set; }

    /// <summary>ISO-8601 UTC timestamp at which the authorization was created.</summary>
    public string? CreationDate { get; set; }
}
