using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Api.Core.Audits.Mappers;

/// <summary>
/// Mapping from internal WebsiteAuditType enum values
/// to the snake_case API vocabulary.
/// </summary>
public static class AuditTypeMap
{
    /// <summary>
    /// Maps an internal WebsiteAuditType to its snake_case API string.
    /// </summary>
    public static string ToApi(WebsiteAuditType auditType) => auditType switch
    {
        WebsiteAuditType.Standard => "standard",
        WebsiteAuditType.Sample   => "sample",
        WebsiteAuditType.Data     => "data",
        WebsiteAuditType.Extraction => "extraction",
        _ => auditType.ToString().ToLowerInvariant()
    };
}
