/*
 * Returns just the numeric Id of the created user.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Responses;

public sealed class CreateUserResponse
{
    public int Id { get; set; }
}
