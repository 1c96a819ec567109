/*
 * Carries updated counts, status and hint statistics for an existing website audit log entry.
 */
#pragma warning disable IDE0001
namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Audits.Requests;

public sealed class UpdateWebsiteAuditLogRequest
{
    public int UserId { get; set; }
    public int SubscriptionLicenseId { get; set; }
    public long WebsiteAuditLogId { get; set; }
    public long ImportId { get; set; }
    public int Urls { get; set; }
    public string? Status { get; set; }
    public string? HintStatistics { get; set; }
}
