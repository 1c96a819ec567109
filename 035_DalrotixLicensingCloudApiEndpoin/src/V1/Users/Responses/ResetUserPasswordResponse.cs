/*
 * Returns a message about a password reset.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Users.Responses;

public class ResetUserPasswordResponse
{
    public string? Message { get; set; }
}
