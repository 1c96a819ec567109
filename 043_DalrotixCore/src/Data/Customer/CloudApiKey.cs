/*
 * Mirrors one CloudApiKey table row column for column; each NOT NULL string defaults to an empty
 * string, while ExpiresAt, LastUsedAt and RevokedAt stay null unless set.
 */
namespace Dalrotix.Core.Data.Customer;

public sealed record CloudApiKey
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Hash { get; set; } = "";
    public string Scopes { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string? ExpiresAt { get; set; }
    public string? LastUsedAt { get; set; }
    public string? RevokedAt { get; set; }
    public string CloudLicenseUuid { get; set; } = "";
}
