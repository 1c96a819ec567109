/*
 * Names a user to remove by Uuid, which defaults to an empty string.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Requests;

public sealed class DeleteUserFromCloudLicenseRequest
{
    public string Uuid { get; set; } = string.Empty;
}
