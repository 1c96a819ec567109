/*
 * Returns the identifier of the updated audit log entry.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Audits.Responses;

public sealed class UpdateWebsiteAuditLogResponse
{
    public long WebsiteAuditLogId { get; set; }
}
