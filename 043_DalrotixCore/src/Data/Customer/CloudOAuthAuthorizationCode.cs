/*
 * Mirrors one CloudOAuthAuthorizationCode row; every column except ConsumedAt is NOT NULL in the
 * table, so those strings default to empty and only ConsumedAt may be null.
 */
namespace Dalrotix.Core.Data.Customer;

public sealed record CloudOAuthAuthorizationCode
{
    public string CodeHash { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string RedirectUri { get; set; } = "";
    public string Subject { get; set; } = "";
    public string CloudLicenseUuid { get; set; } = "";
    public string Scopes { get; set; } = "";
    public string CodeChallenge { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public string? ConsumedAt { get; set; }
}
