/*
 * Audit summary attached to a report, serialized with camelCase names. Timestamps stay unparsed
 * strings, and the nullable members serialize as null when unknown.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Api.Reports.Models;

public sealed record ReportAuditMetadata
{
    [JsonPropertyName("websiteUrl")] public string? WebsiteUrl { get; init; }
    [JsonPropertyName("completedAt")] public string? CompletedAt { get; init; }
    [JsonPropertyName("previousCompletedAt")] public string? PreviousCompletedAt { get; init; }
    [JsonPropertyName("totalUrlsCrawled")] public int? TotalUrlsCrawled { get; init; }
    [JsonPropertyName("auditUuid")] public string? AuditUuid { get; init; }
    [JsonPropertyName("previousAuditUuid")] public string? PreviousAuditUuid { get; init; }
    /// <summary>
    /// Not nullable, so a missing "hasPrevious" reads as false.
    /// </summary>
    [JsonPropertyName("hasPrevious")] public bool HasPrevious { get; init; }
}
