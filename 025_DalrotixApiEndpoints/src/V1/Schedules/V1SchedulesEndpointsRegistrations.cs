/*
 * Wires the schedule handlers into a version 1 projects route group and returns that group to the
 * caller. AuthenticationFilter is attached to the group, so it runs for all five schedule
 * endpoints mapped below. Each route carries a projectId segment, which binds by name to the
 * handlers' projectId parameter.
 */
using Dalrotix.Api.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.OpenApi;
using Dalrotix.Api.Common.Extensions;

namespace Dalrotix.Api.Endpoints.V1.Schedules;

public static class V1SchedulesEndpointsRegistrations
{
    public static RouteGroupBuilder AddV1SchedulesEndpoints(this WebApplication app, string basePath = "")
    {
        const string OpenApiSummaryGet = "Returns a project's audit schedule.";
        const string OpenApiSummarySet = "Creates or updates a project's audit schedule.";
        const string OpenApiSummaryDelete = "Deletes a project's audit schedule.";
        const string OpenApiSummaryPause = "Pauses a project's audit schedule, preserving its configuration.";
        const string OpenApiSummaryResume = "Resumes a previously paused audit schedule.";
        const string OpenApiTagName = "Schedule";

        // A filter added to a route group applies to every endpoint mapped on that group, so no
        // single mapping below repeats the authentication filter.
        var builder = app.AddRouteGroup("projects", 1, OpenApiTagName, OpenApiTagName, "Audit schedule operations.", [OpenApiTagName], basePath: basePath).AddEndpointFilter<AuthenticationFilter>();

        builder.MapGetEndpoint("/{projectId}/schedule",
            SchedulesEndpointHandlers.Get,
            openApiName: "GetSchedule",
            openApiSummary: "Get Schedule",
            openApiDescription: OpenApiSummaryGet);

        builder.MapPutEndpoint("/{projectId}/schedule",
            SchedulesEndpointHandlers.Set,
            openApiName: "SetSchedule",
            openApiSummary: "Set Schedule",
            openApiDescription: OpenApiSummarySet);

        builder.MapDeleteEndpoint("/{projectId}/schedule",
            SchedulesEndpointHandlers.Delete,
            openApiName: "DeleteSchedule",
            openApiSummary: "Delete Schedule",
            openApiDescription: OpenApiSummaryDelete);

        // Pause and resume are POST sub-routes of the schedule resource; their handlers take no
        // body, only the projectId from the path.
        builder.MapPostEndpoint("/{projectId}/schedule/pause",
            SchedulesEndpointHandlers.Pause,
            openApiName: "PauseSchedule",
            openApiSummary: "Pause Schedule",
            openApiDescription: OpenApiSummaryPause);

        builder.MapPostEndpoint("/{projectId}/schedule/resume",
            SchedulesEndpointHandlers.Resume,
            openApiName: "ResumeSchedule",
            openApiSummary: "Resume Schedule",
            openApiDescription: OpenApiSummaryResume);

        // The group is returned so the caller can attach further conventions to all schedule
        // endpoints.
        return builder;
    }

    /// <summary>
    /// Supplies OpenAPI tag metadata; its Name equals the OpenApiTagName constant passed to the
    /// group above, but it is written here as a separate literal.
    /// </summary>
    public static OpenApiTag OpenApiTag()
        => new()
        {
            Name = "Schedule",
            Description = "Endpoints for managing a project's audit schedule."
        };
}
