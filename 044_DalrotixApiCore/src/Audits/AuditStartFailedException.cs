namespace Dalrotix.Api.Core.Audits;

/// <summary>
/// Thrown when an audit could not be started due to a user-level constraint.
/// For example, when a crawled domain limit would be exceeded.
/// </summary>
public sealed class AuditStartFailedException : Exception
{
    /// <summary>
    /// An empty or null reason falls back to a generic message naming the project; otherwise the
    /// reason alone becomes the message.
    /// </summary>
    public AuditStartFailedException(string projectId, string reason)
        : base(string.IsNullOrEmpty(reason)
            ? $"Failed to start an audit for project '{projectId}'."
            : reason)
    {
        ProjectId = projectId;
    }

    public string ProjectId { get; }
}
