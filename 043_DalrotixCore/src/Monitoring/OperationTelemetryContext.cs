/*
 * An immutable record that holds a required run id, optional audit, request, trace, actor and
 * tenant identifiers, and its creation time in Unix milliseconds.
 */
namespace Dalrotix.Core.Monitoring;

public sealed record OperationTelemetryContext
{
    public required string RunId { get; init; }
    public string? AuditUuid { get; init; }
    public string? RequestId { get; init; }
    public string? TraceId { get; init; }
    public string? SpanId { get; init; }
    public int TraceFlags { get; init; }
    public string? ActorId { get; init; }
    public string? ActorNamespace { get; init; }
    public string? TenantId { get; init; }
    public long CreatedAtUnixMilliseconds { get; init; }
}
