using System.Collections.Immutable;
using Dapper;
using OpenIddict.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth.OpenIddict;

/// <summary>
/// Row shape for applications; list and map fields hold JSON text, and CreatedAt drives
/// dynamic-client pruning.
/// </summary>
internal sealed class OAuthApplicationEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? ApplicationType { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    public string? ClientType { get; set; }
    public string? ConsentType { get; set; }
    public string? DisplayName { get; set; }
    public string? DisplayNames { get; set; }
    public string? JsonWebKeySet { get; set; }
    public string? Permissions { get; set; }
    public string? PostLogoutRedirectUris { get; set; }
    public string? Properties { get; set; }
    public string? RedirectUris { get; set; }
    public string? Requirements { get; set; }
    public string? ClientUri { get; set; }
    public string? LogoUri { get; set; }
    public string? AllowedCorsOrigins { get; set; }
    public string? AllowedRefreshTokenScopes { get; set; }
    /// <summary>
    /// Stored as round-trip UTC text; the pruner relies on this format for string comparison.
    /// </summary>
    public string? CreatedAt { get; set; }
    public string? UpdatedAt { get; set; }
}
