/*
 * Holds a project's id, name, scheduled flag and an optional recurring audit interval.
 */
using Dalrotix.WebsiteAuditor.Auditing;

namespace Dalrotix.Core.Projects.Models;

public sealed record Project
{

    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public RecurrentAuditInterval? ScheduledInterval { get; set; }

    public bool Scheduled { get; set; }
}
