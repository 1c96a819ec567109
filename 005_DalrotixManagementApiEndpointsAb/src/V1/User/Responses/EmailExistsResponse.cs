/*
 * Echoes the queried email with a flag saying whether that email exists.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.User.Responses;

public sealed class EmailExistsResponse
{
    public string Email { get; set; } = null!;
    public bool Exists { get; set; }
}
