namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Audits.Responses;

/// <summary>
/// Returns the id of the website audit log that the update applied to.
/// </summary>
public sealed class UpdateWebsiteAuditLogResponse
{
    public long WebsiteAuditLogId { get; set; }
}
