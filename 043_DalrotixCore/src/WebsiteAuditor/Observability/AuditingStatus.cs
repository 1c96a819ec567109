/*
 * Snapshot of running and queued audit counts, with per-audit details, a success flag and a
 * message; RunningAuditStatuses starts null until a caller sets it.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.WebsiteAuditor.Observability;

public sealed class AuditingStatus
{
    public int RunningAudits { get; set; }
    public int QueuedAudits { get; set; }
    public List<RunningAuditStatus> RunningAuditStatuses { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; }
}
