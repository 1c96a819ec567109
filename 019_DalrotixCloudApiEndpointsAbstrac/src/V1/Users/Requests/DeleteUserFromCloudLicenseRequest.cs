namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

/// <summary>
/// Names the user to delete by Uuid; the Uuid is required and starts as an empty string.
/// </summary>
public sealed class DeleteUserFromCloudLicenseRequest
{
    public required string Uuid { get; set; } = string.Empty;
}
