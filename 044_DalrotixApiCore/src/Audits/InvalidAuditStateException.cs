namespace Dalrotix.Api.Core.Audits;

/// <summary>
/// Thrown when an audit action (e.g. stop, delete) is attempted from an invalid database state.
/// The presentation layer should map this to an appropriate HTTP status code and error response.
/// </summary>
public sealed class InvalidAuditStateException : Exception
{
    /// <summary>
    /// The message reads like "Audit 'x' cannot stop from status 'running'.", so action should be a
    /// bare verb phrase.
    /// </summary>
    public InvalidAuditStateException(string id, string currentStatus, string action)
        : base($"Audit '{id}' cannot {action} from status '{currentStatus}'.")
    {
        // The raw parts are kept so callers can build a response without parsing the message.
        Id = id;
        CurrentStatus = currentStatus;
        Action = action;
    }

    public string Id { get; }
    public string CurrentStatus { get; }
    public string Action { get; }
}
