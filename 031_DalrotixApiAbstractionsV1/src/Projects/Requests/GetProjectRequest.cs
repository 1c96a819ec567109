/*
 * Identifies one project to fetch by its string identifier alone.
 */
namespace Dalrotix.Api.Abstractions.V1.Projects.Requests;

public sealed record GetProjectRequest(string Id);
