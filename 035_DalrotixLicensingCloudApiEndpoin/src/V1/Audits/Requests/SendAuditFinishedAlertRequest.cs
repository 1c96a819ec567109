/*
 * Carries the email address and project details for an audit-finished alert.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Audits.Requests;

public sealed class SendAuditFinishedAlertRequest
{
    public string? Email { get; set; }
    public string? ProjectName { get; set; }
    public string? ProjectUrl { get; set; }
}
