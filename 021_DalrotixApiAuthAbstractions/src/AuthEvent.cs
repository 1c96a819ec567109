namespace Dalrotix.Api.Auth.Abstractions;

using System.Diagnostics;

/// <summary>
/// Security/audit event emitted by authentication and authorisation flows.
/// </summary>
public sealed record AuthEvent(
    AuthEventKind Kind,
    string? SubjectId,
    string? CredentialId,
    string Transport,
    string Target,
    string? ErrorCode,
    string? IpAddress,
    string? UserAgent,
    DateTimeOffset OccurredAtUtc)
{
    /// <summary>Dalrotix request id from the active Activity tag.</summary>
    public string? RequestId { get; init; } =
        Activity.Current?.GetTagItem("dalrotix.request.id") as string;

    /// <summary>W3C trace id from the active Activity.</summary>
    public string? TraceId { get; init; } =
        Activity.Current is { IdFormat: ActivityIdFormat.W3C } activity ? activity.TraceId.ToHexString() : null;

    /// <summary>W3C span id from the active Activity.</summary>
    public string? SpanId { get; init; } =
        Activity.Current is { IdFormat: ActivityIdFormat.W3C } activity ? activity.SpanId.ToHexString() : null;
}
