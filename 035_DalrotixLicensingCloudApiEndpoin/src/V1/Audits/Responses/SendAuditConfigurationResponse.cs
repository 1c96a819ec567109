/*
 * Returns the identifier of the audit log entry that was created.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Audits.Responses;

public class SendAuditConfigurationResponse
{
    public long WebsiteAuditLogId { get; set; }
}
