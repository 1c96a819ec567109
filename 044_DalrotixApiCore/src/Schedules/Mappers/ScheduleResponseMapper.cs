/*
 * Builds the schedule resource from a website audit's recurrence fields, reporting a None or
 * missing interval as no frequency and passing both timestamps through ApiDateTime.AsUtc.
 */
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Api.Core.Schedules.Mappers;

/// <summary>
/// Maps a project's recurrence fields to its schedule resource.
/// </summary>
public static class ScheduleResponseMapper
{
    public static ScheduleResponse ToScheduleResponse(this WebsiteAudit websiteAudit) =>
        new(
            Frequency: ScheduleFrequencyMap.ToApi(websiteAudit.ScheduledInterval),
            IsActive: websiteAudit.Scheduled,
            NextRunAt: ApiDateTime.AsUtc(websiteAudit.ScheduledDateTime),
            LastRunAt: ApiDateTime.AsUtc(websiteAudit.ScheduledLastCreated));
}
