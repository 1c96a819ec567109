namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Audits.Requests;

/// <summary>
/// Carries the required email, project name and project URL for an alert that an audit has
/// finished.
/// </summary>
public sealed class SendAuditFinishedAlertRequest
{
    public required string Email { get; set; }
    public required string ProjectName { get; set; }
    public required string ProjectUrl { get; set; }
}
