namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Requests;

/// <summary>
/// Request to suspend a user account
/// </summary>
public sealed class SuspendUserRequest
{
    /// <summary>
    /// Reason for suspension (optional)
    /// </summary>
    public string? Reason { get; set; }
}
