/*
 * Holds one OpenIddict scope as nullable strings, the row shape registered as the default scope
 * entity in AddDalrotixOAuth; Id defaults to a new hyphen-free GUID.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Dapper;
using OpenIddict.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth.OpenIddict;

internal sealed class OAuthScopeEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public string? DisplayNames { get; set; }
    public string? Description { get; set; }
    public string? Descriptions { get; set; }
    public string? Resources { get; set; }
    public string? Properties { get; set; }
}
