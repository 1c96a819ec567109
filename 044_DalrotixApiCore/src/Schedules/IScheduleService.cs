using Dalrotix.Api.Abstractions.V1.Projects.Requests;
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Api.Abstractions.V1.Schedules.Requests;

namespace Dalrotix.Api.Core.Schedules;

/// <summary>
/// Use-cases for a project's recurring audit schedule. A schedule is the
/// same recurrence model the projects service carries per project; the
/// schedule endpoints expose it as its own resource per the API contract.
/// </summary>
public interface IScheduleService
{
    /// <summary>
    /// Returns the project's schedule.
    /// </summary>
    /// <exception cref="Projects.ProjectNotFoundException">The project does not exist.</exception>
    /// <exception cref="ScheduleNotFoundException">The project has no schedule.</exception>
    ScheduleResponse Get(GetProjectRequest request);

    /// <summary>
    /// Sets the project's schedule, replacing any existing one.
    /// </summary>
    /// <exception cref="Projects.ProjectNotFoundException">The project does not exist.</exception>
    ScheduleResponse Set(GetProjectRequest request, SetScheduleRequest schedule);

    /// <summary>
    /// Removes the project's schedule, turning it back to manual audits.
    /// </summary>
    /// <exception cref="Projects.ProjectNotFoundException">The project does not exist.</exception>
    void Delete(GetProjectRequest request);

    /// <summary>
    /// Pauses the project's schedule without removing its configuration.
    /// </summary>
    /// <exception cref="Projects.ProjectNotFoundException">The project does not exist.</exception>
    ScheduleResponse Pause(GetProjectRequest request);

    /// <summary>
    /// Resumes a previously paused schedule.
    /// </summary>
    /// <exception cref="Projects.ProjectNotFoundException">The project does not exist.</exception>
    ScheduleResponse Resume(GetProjectRequest request);
}
