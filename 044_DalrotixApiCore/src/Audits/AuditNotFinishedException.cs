/*
 * Thrown when audit data is requested before the audit has finished; it keeps the audit id and the
 * status text it was given.
 */
namespace Dalrotix.Api.Core.Audits;

public sealed class AuditNotFinishedException(string auditId, string status)
    : Exception($"Audit '{auditId}' data is only available once the audit has finished (current status: {status}).")
{
    public string AuditId { get; } = auditId;

    public string Status { get; } = status;
}
