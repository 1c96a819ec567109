/*
 * Holds one OpenIddict token as nullable strings, including payload, reference id and creation,
 * expiration and redemption times, the row shape registered as the default token entity in
 * AddDalrotixOAuth; Id defaults to a new hyphen-free GUID.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Dapper;
using OpenIddict.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Api.Auth.OpenIddict;

internal sealed class OAuthTokenEntity
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? ApplicationId { get; set; }
    public string? AuthorizationId { get; set; }
    public string? Subject { get; set; }
    public string? Status { get; set; }
    public string? Type { get; set; }
    public string? ReferenceId { get; set; }
    public string? Payload { get; set; }
    public string? Properties { get; set; }
    public string? CreationDate { get; set; }
    public string? ExpirationDate { get; set; }
    public string? RedemptionDate { get; set; }
}
