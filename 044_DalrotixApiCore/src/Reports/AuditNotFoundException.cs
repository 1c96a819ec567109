/*
 * Exception for an audit id with no matching audit, keeping the id for callers.
 */
namespace Dalrotix.Api.Core.Reports;

public sealed class AuditNotFoundException : Exception
{
    public AuditNotFoundException(string auditId) : base($"Audit '{auditId}' was not found.")
    {
        AuditId = auditId;
    }

    public string AuditId { get; }
}
