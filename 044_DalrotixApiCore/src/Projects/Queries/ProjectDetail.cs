/*
 * Receives the eleven columns GetProjectByUuidQuery selects. ProjectMapper turns it into a
 * ProjectResponse, and ScheduleMapper reads the schedule fields from it.
 */
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Auditing;
using Dalrotix.WebsiteAuditor.Auditing;

namespace Dalrotix.Api.Core.Projects.Queries;

// Narrow summary row of WebsiteAudit (Dapper maps by property name):
// project metadata + schedule state.
public sealed class ProjectDetail
{
    public string Uuid { get; set; } = String.Empty;

    public string Name { get; set; } = String.Empty;

    public string Url { get; set; } = String.Empty;

    /// <summary>
    /// Unlike Uuid, Name and Url, Description has no initializer, so it starts null.
    /// </summary>
    public string Description { get; set; }

    public int NumberOfCrawls { get; set; }

    /// <summary>
    /// Nullable, so a project that has never been crawled can have no LastCrawled value.
    /// </summary>
    public DateTime? LastCrawled { get; set; }

    public bool Scheduled { get; set; }

    public RecurrentAuditInterval? ScheduledInterval { get; set; }

    public DateTime? ScheduledDateTime { get; set; }

    public DateTime? ScheduledLastCreated { get; set; }

    public RecurrentAuditStatus ScheduledStatus { get; set; }
}
