namespace Dalrotix.Api.Core.Audits;

/// <summary>
///     Thrown when an audit is already running for the resolved project.
/// </summary>
public sealed class AuditAlreadyRunningException : Exception
{
    /// <summary>
    ///     Creates a new <see cref="AuditAlreadyRunningException" /> for the given project.
    /// </summary>
    public AuditAlreadyRunningException(string projectId) : base(
        $"Project '{projectId}' already has a running audit.")
    {
        // The project id is kept as a property so handlers can report it without parsing the
        // message.
        ProjectId = projectId;
    }

    /// <summary>The project id that already has a running audit.</summary>
    public string ProjectId { get; }
}
