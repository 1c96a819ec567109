/*
 * Returns the editable details of a user: the Uuid, first and last name, and email.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Responses;

public sealed class GetUserToUpdateResponse
{
    public string? Uuid { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
}
