/*
 * Only Id is required; name, URL and description default to null.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

public sealed record UpdateProjectRequest(
    string Id,
    string? Name = null,
    string? Url = null,
    string? Description = null
);
