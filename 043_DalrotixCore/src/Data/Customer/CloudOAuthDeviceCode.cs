/*
 * Mirrors one CloudOAuthDeviceCode row. Subject and CloudLicenseUuid are nullable here as in the
 * table, and IntervalSeconds maps to its INTEGER column.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Data.Customer;

/// <summary>
/// Row of <c>CloudOAuthDeviceCode</c> (RFC 8628 device-authorization state).
/// </summary>
public sealed record CloudOAuthDeviceCode
{
    public string DeviceCodeHash { get; set; } = "";
    public string UserCodeHash { get; set; } = "";

    /// <summary>
    /// JsonIgnore keeps the plain user code out of System.Text.Json output; the table has no such
    /// column, only UserCodeHash.
    /// </summary>
    [JsonIgnore]
    public string? UserCode { get; set; }

    public string ClientId { get; set; } = "";
    public string Scopes { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Subject { get; set; }
    public string? CloudLicenseUuid { get; set; }
    public string CreatedAt { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public int IntervalSeconds { get; set; }
    public string? LastPolledAt { get; set; }
    public string? ConsumedAt { get; set; }
}
