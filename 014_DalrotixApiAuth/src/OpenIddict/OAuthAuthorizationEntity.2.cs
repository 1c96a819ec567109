/*
 * Holds one OpenIddict authorization as flat nullable strings, the row shape registered as the
 * default authorization entity in AddDalrotixOAuth.
 */
using System.Collections.Immutable;
using Dapper;
using OpenIddict.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth.OpenIddict;

internal sealed class OAuthAuthorizationEntity
{
    /// <summary>
    /// Each new instance gets a fresh 32-digit hex GUID without hyphens, so an Id exists before the
    /// store writes the row.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? ApplicationId { get; set; }
    public string? CreationDate { get; set; }
    public string? Properties { get; set; }
    public string? Scopes { get; set; }
    public string? Status { get; set; }
    public string? Subject { get; set; }
    public string? Type { get; set; }
}
