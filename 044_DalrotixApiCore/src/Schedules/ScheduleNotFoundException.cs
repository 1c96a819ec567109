namespace Dalrotix.Api.Core.Schedules;

/// <summary>
/// Thrown when a project has no schedule configured.
/// </summary>
public sealed class ScheduleNotFoundException : Exception
{
    /// <summary>
    /// Carries the project id so callers can report which project lacks a schedule.
    /// </summary>
    public ScheduleNotFoundException(string projectId)
        : base($"No schedule is configured for project '{projectId}'.")
    {
        ProjectId = projectId;
    }

    public string ProjectId { get; }
}
