namespace Dalrotix.License.Abstractions.Server;

/// <summary>Outcome of a Relay break-glass <c>POST /public/relay/server-users</c> request.</summary>
public sealed class AddServerUserResult
{
    /// <summary>Caller-safe reason when Desktop refuses to register a generated logon.</summary>
    public const string FailedReason = "Dalrotix could not add the user. Try again later.";

    /// <summary>
    /// Reason is set only on refusal; Added leaves it null.
    /// </summary>
    public bool Success { get; init; }
    public string? Reason { get; init; }

    public static AddServerUserResult Added() => new() { Success = true };

    public static AddServerUserResult Refused(string reason) => new() { Success = false, Reason = reason };
}
