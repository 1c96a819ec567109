/*
 * Implements schedule use-cases by editing recurrence fields stored on the project's website audit
 * record. Every operation loads the record by uuid and throws ProjectNotFoundException when the
 * query returns null. Each mutating operation serializes the record and then issues an update
 * command before mapping the result. Pause and Resume only flip the Scheduled flag, so the
 * interval and run times survive, while Delete clears them all.
 */
using Dalrotix.Api.Abstractions.V1.Projects.Requests;
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Api.Abstractions.V1.Schedules.Requests;
using Dalrotix.Api.Core.Projects;
using Dalrotix.Api.Core.Projects.Queries;
using Dalrotix.Api.Core.Schedules.Mappers;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.WebsiteAuditor.Abstractions.Auditing;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing;

namespace Dalrotix.Api.Core.Schedules;

/// <inheritdoc />
public sealed class ScheduleService : IScheduleService
{
    private readonly IMainDatabaseSession _session;

    public ScheduleService(IMainDatabaseSession session)
    {
        _session = session;
    }

    /// <inheritdoc />
    public ScheduleResponse Get(GetProjectRequest request)
    {
        var websiteAudit = Load(request.Id);

        // A schedule exists while active, or while paused with a real interval; only an inactive
        // record whose interval is null or None counts as missing.
        if (!websiteAudit.Scheduled && websiteAudit.ScheduledInterval is null or RecurrentAuditInterval.None)
        {
            throw new ScheduleNotFoundException(request.Id);
        }

        return websiteAudit.ToScheduleResponse();
    }

    /// <inheritdoc />
    public ScheduleResponse Set(GetProjectRequest request, SetScheduleRequest schedule)
    {
        var websiteAudit = Load(request.Id);

        websiteAudit.Scheduled = true;
        // Unmapped frequency text would become a null interval here; SetScheduleRequestValidator
        // rejects such text when it runs.
        websiteAudit.ScheduledInterval = ScheduleFrequencyMap.FromApi(schedule.Frequency);
        websiteAudit.ScheduledDateTime = schedule.NextRunAt;
        websiteAudit.ScheduledStartNow = schedule.StartNow ?? true;
        // Setting status back to Scheduled and clearing the error message resets any earlier
        // failure state.
        websiteAudit.ScheduledStatus = RecurrentAuditStatus.Scheduled;
        websiteAudit.ScheduledErrorMessage = null;

        Persist(websiteAudit);

        return websiteAudit.ToScheduleResponse();
    }

    /// <inheritdoc />
    public void Delete(GetProjectRequest request)
    {
        var websiteAudit = Load(request.Id);

        websiteAudit.Scheduled = false;
        websiteAudit.ScheduledErrorMessage = null;
        // Delete restores unscheduled defaults, so a later Get on this project throws
        // ScheduleNotFoundException.
        websiteAudit.ScheduledStartNow = true;
        websiteAudit.ScheduledStatus = RecurrentAuditStatus.Scheduled;
        websiteAudit.ScheduledDateTime = null;
        websiteAudit.ScheduledLastCreated = null;
        websiteAudit.ScheduledInterval = null;

        Persist(websiteAudit);
    }

    /// <inheritdoc />
    public ScheduleResponse Pause(GetProjectRequest request)
    {
        var websiteAudit = Load(request.Id);

        websiteAudit.Scheduled = false;

        Persist(websiteAudit);

        return websiteAudit.ToScheduleResponse();
    }

    /// <inheritdoc />
    public ScheduleResponse Resume(GetProjectRequest request)
    {
        var websiteAudit = Load(request.Id);

        websiteAudit.Scheduled = true;

        Persist(websiteAudit);

        return websiteAudit.ToScheduleResponse();
    }

    private WebsiteAudit Load(string uuid)
    {
        var websiteAudit = _session.Query(new GetWebsiteAuditByUuidQuery(uuid));

        return websiteAudit ?? throw new ProjectNotFoundException(uuid);
    }

    private void Persist(WebsiteAudit websiteAudit)
    {
        // The record is serialized before the update command is built, so the command receives the
        // serialized state.
        websiteAudit.Serialize();
        _session.ExecuteCommand(new UpdateWebsiteAuditCommand(websiteAudit));
    }
}
