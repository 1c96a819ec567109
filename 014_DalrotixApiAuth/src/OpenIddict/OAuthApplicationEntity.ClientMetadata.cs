/*
 * Extends the partial application entity with five nullable string properties; nothing here
 * validates or parses their values.
 */
using System.Collections.Immutable;
using Dapper;
using OpenIddict.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth.OpenIddict;

internal sealed partial class OAuthApplicationEntity
{
    public string? ClientUri { get; set; }
    public string? LogoUri { get; set; }
    public string? AllowedCorsOrigins { get; set; }
    public string? AllowedRefreshTokenScopes { get; set; }
    /// <summary>
    /// Kept as text; no date conversion happens here.
    /// </summary>
    public string? UpdatedAt { get; set; }
}
