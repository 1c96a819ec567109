namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Audits.Requests;

/// <summary>
/// Carries an update for one website audit log: the user and subscription license ids, the audit
/// log and import ids, a URL count, and the required status and hint statistics strings.
/// </summary>
public sealed class UpdateWebsiteAuditLogRequest
{
    public int UserId { get; set; }
    public int SubscriptionLicenseId { get; set; }
    public long WebsiteAuditLogId { get; set; }
    public long ImportId { get; set; }
    public int Urls { get; set; }
    public required string Status { get; set; }
    public required string HintStatistics { get; set; }
}
