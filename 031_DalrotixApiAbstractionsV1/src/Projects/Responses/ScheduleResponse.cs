using System;

namespace Dalrotix.Api.Abstractions.V1.Projects.Responses;

/// <summary>
/// Schedule details for a project.
/// </summary>
/// <param name="Frequency">
/// Schedule frequency (e.g., "Never", "Once", "Daily", "Weekly", "Monthly", "Yearly").
/// </param>
/// <param name="IsActive">
/// Whether the schedule is currently active.
/// </param>
/// <param name="NextRunAt">
/// The next scheduled run time, or null if no schedule.
/// </param>
/// <param name="LastRunAt">
/// The last time the schedule was run, or null if never run.
/// </param>
public sealed record ScheduleResponse(
    string Frequency,
    bool IsActive,
    DateTime? NextRunAt,
    DateTime? LastRunAt);
