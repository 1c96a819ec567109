using System;

namespace Dalrotix.Api.Core.Projects;

/// <summary>
/// Raised when <see cref="IProjectManagerService.DeleteProjectAsync"/> is called against a project
/// with a running audit.
/// </summary>
public sealed class AuditAlreadyRunningException : Exception
{
    /// <summary>
    /// The message embeds the id verbatim; Id keeps it for callers that map this error without
    /// parsing the message.
    /// </summary>
    public AuditAlreadyRunningException(string id)
        : base($"Project '{id}' has a running audit and cannot be deleted.")
    {
        Id = id;
    }

    public string Id { get; }
}
