using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Api.Core.Projects.Queries;
using Dalrotix.WebsiteAuditor.Auditing;

namespace Dalrotix.Api.Core.Projects.Mappers;

/// <summary>
/// Projects the schedule columns of a <see cref="ProjectDetail"/> into the
/// API's <see cref="ScheduleResponse"/> wire shape.
/// </summary>
/// <remarks>
/// This mapper does no interpretation, it just renames and lower-cases
/// enums so the wire form is a plain string.
/// </remarks>
public static class ScheduleMapper
{
    /// <summary>
    /// Maps a project detail's schedule columns into the wire-level shape.
    /// </summary>
    /// <param name="detail">The project detail.</param>
    /// <returns>The wire-level schedule response.</returns>
    public static ScheduleResponse ToScheduleResponse(this ProjectDetail detail)
    {
        // Both timestamps pass through ApiDateTime.AsUtc so the response always carries UTC-marked
        // values.
        return new ScheduleResponse(
            Frequency: ToFrequency(detail.ScheduledInterval),
            IsActive: detail.Scheduled,
            NextRunAt: ApiDateTime.AsUtc(detail.ScheduledDateTime),
            LastRunAt: ApiDateTime.AsUtc(detail.ScheduledLastCreated));
    }

    /// <summary>
    /// None and null both map to a null frequency, so the wire never carries "notset". Any other
    /// member goes out as its name lower-cased, so renaming an enum member changes the API string.
    /// </summary>
    private static string? ToFrequency(RecurrentAuditInterval? interval) =>
        interval is null or RecurrentAuditInterval.None
            ? null
            : interval.Value.ToString().ToLowerInvariant();
}
