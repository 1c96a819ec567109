namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

/// <summary>
/// Result of a project delete operation.
/// </summary>
public sealed record DeleteProjectResult(
    bool Deleted,
    string Id);
