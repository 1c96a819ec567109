using System;

namespace Dalrotix.Api.Core.Projects;

/// <summary>
/// Raised when a specific project lookup (e.g. <see cref="IProjectManagerService.GetProjectAsync"/>,
/// <see cref="IProjectManagerService.UpdateProjectAsync"/>, <see cref="IProjectManagerService.DeleteProjectAsync"/>) misses.
/// </summary>
public sealed class ProjectNotFoundException : Exception
{
    /// <summary>
    /// The message embeds the id verbatim; Id keeps the looked-up value so callers can report which
    /// project was missing.
    /// </summary>
    public ProjectNotFoundException(string id)
        : base($"Project '{id}' was not found.")
    {
        Id = id;
    }

    public string Id { get; }
}
