namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Audits.Responses;

/// <summary>
/// Returns the website audit log id for a sent audit configuration.
/// </summary>
public class SendAuditConfigurationResponse
{
    public long WebsiteAuditLogId { get; set; }
}
