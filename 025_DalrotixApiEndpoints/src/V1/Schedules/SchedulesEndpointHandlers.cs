/*
 * Handles the five HTTP operations on a project's schedule, and each follows the same sequence:
 * wrap the route's projectId in a GetProjectRequest, log it, validate it with the registered
 * IValidator, and only then call IScheduleService. The logger, validators and service are resolved
 * from the request's service provider on every call, so each must be registered in DI or
 * GetRequiredService throws. Validation failures become a ValidationProblem response. A
 * ProjectNotFoundException from the service becomes a shared 404 problem carrying error_code
 * project_not_found. Pause and Resume share one private path that differs only in which service
 * method runs.
 */
using System.Collections.Generic;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Api.Abstractions.V1.Schedules.Requests;
using Dalrotix.Api.Core.Projects;
using Dalrotix.Api.Core.Schedules;

namespace Dalrotix.Api.Endpoints.V1.Schedules;

public static class SchedulesEndpointHandlers
{
    /// <summary>
    /// Returns the schedule wrapped in DataResult; a missing project and a missing schedule both
    /// give 404 but are told apart by error_code.
    /// </summary>
    public static Results<Ok<DataResult<ScheduleResponse>>, ValidationProblem, ProblemHttpResult> Get(HttpContext httpContext, string projectId)
    {
        // The route value is wrapped as a GetProjectRequest so the same project-id validator
        // serves every schedule handler.
        var request = new GetProjectRequest(projectId);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information("[SchedulesEndpointHandlers.Get] project_id {ProjectId}", request.Id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetProjectRequest>>();
        var validation = validator.Validate(request);
        if (!validation.IsValid)
        {
            logger.Warning("[SchedulesEndpointHandlers.Get] validation failed");
            // ToDictionary groups the FluentValidation errors by property name, and
            // ValidationProblem renders them as the errors map of a 400 response.
            return TypedResults.ValidationProblem(validation.ToDictionary(), "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IScheduleService>();
        try
        {
            // The call sits inside try because not-found cases arrive from the service as
            // exceptions.
            return TypedResults.Ok(new DataResult<ScheduleResponse>(service.Get(request)));
        }
        catch (ProjectNotFoundException)
        {
            logger.Warning("[SchedulesEndpointHandlers.Get] project not found {ProjectId}", request.Id);
            return ProjectNotFound();
        }
        catch (ScheduleNotFoundException)
        {
            logger.Warning("[SchedulesEndpointHandlers.Get] schedule not found {ProjectId}", request.Id);
            // Unlike ProjectNotFound, this 404 is built inline with error_code schedule_not_found,
            // so clients can tell a known project with no schedule from an unknown project.
            return TypedResults.Problem(
                "No schedule is configured for this project.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "schedule_not_found" });
        }
    }

    /// <summary>
    /// Creates or replaces the schedule from the JSON body; body.Frequency is logged before any
    /// validation runs, so values from rejected requests are logged too.
    /// </summary>
    public static Results<Ok<DataResult<ScheduleResponse>>, ValidationProblem, ProblemHttpResult> Set(
        HttpContext httpContext, string projectId, [Microsoft.AspNetCore.Mvc.FromBody] SetScheduleRequest body)
    {
        var request = new GetProjectRequest(projectId);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information("[SchedulesEndpointHandlers.Set] project_id {ProjectId} frequency {Frequency}", request.Id, body.Frequency);

        // The id is validated first and the method returns on failure, so a request with both a
        // bad id and a bad body reports only the id errors.
        var idValidator = httpContext.RequestServices.GetRequiredService<IValidator<GetProjectRequest>>();
        var idValidation = idValidator.Validate(request);
        if (!idValidation.IsValid)
        {
            logger.Warning("[SchedulesEndpointHandlers.Set] id validation failed");
            return TypedResults.ValidationProblem(idValidation.ToDictionary(), "Submitted data was not valid.");
        }

        var bodyValidator = httpContext.RequestServices.GetRequiredService<IValidator<SetScheduleRequest>>();
        var bodyValidation = bodyValidator.Validate(body);
        if (!bodyValidation.IsValid)
        {
            logger.Warning("[SchedulesEndpointHandlers.Set] body validation failed");
            return TypedResults.ValidationProblem(bodyValidation.ToDictionary(), "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IScheduleService>();
        try
        {
            // Only ProjectNotFoundException is translated here; any other exception from Set
            // propagates to the pipeline.
            return TypedResults.Ok(new DataResult<ScheduleResponse>(service.Set(request, body)));
        }
        catch (ProjectNotFoundException)
        {
            logger.Warning("[SchedulesEndpointHandlers.Set] project not found {ProjectId}", request.Id);
            return ProjectNotFound();
        }
    }

    /// <summary>
    /// On success, answers 204 No Content with no body.
    /// </summary>
    public static Results<NoContent, ValidationProblem, ProblemHttpResult> Delete(HttpContext httpContext, string projectId)
    {
        var request = new GetProjectRequest(projectId);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information("[SchedulesEndpointHandlers.Delete] project_id {ProjectId}", request.Id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetProjectRequest>>();
        var validation = validator.Validate(request);
        if (!validation.IsValid)
        {
            logger.Warning("[SchedulesEndpointHandlers.Delete] validation failed");
            return TypedResults.ValidationProblem(validation.ToDictionary(), "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IScheduleService>();
        try
        {
            service.Delete(request);
            return TypedResults.NoContent();
        }
        catch (ProjectNotFoundException)
        {
            logger.Warning("[SchedulesEndpointHandlers.Delete] project not found {ProjectId}", request.Id);
            return ProjectNotFound();
        }
    }

    /// <summary>
    /// Pause and Resume are thin wrappers that differ only in the flag passed to Toggle.
    /// </summary>
    public static Results<Ok<DataResult<ScheduleResponse>>, ValidationProblem, ProblemHttpResult> Pause(HttpContext httpContext, string projectId)
        => Toggle(httpContext, projectId, pause: true);

    public static Results<Ok<DataResult<ScheduleResponse>>, ValidationProblem, ProblemHttpResult> Resume(HttpContext httpContext, string projectId)
        => Toggle(httpContext, projectId, pause: false);

    private static Results<Ok<DataResult<ScheduleResponse>>, ValidationProblem, ProblemHttpResult> Toggle(HttpContext httpContext, string projectId, bool pause)
    {
        var request = new GetProjectRequest(projectId);
        // action fills the {Action} placeholder so log entries read as Pause or Resume under the
        // same prefix style as the other handlers.
        var action = pause ? "Pause" : "Resume";
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information("[SchedulesEndpointHandlers.{Action}] project_id {ProjectId}", action, request.Id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetProjectRequest>>();
        var validation = validator.Validate(request);
        if (!validation.IsValid)
        {
            logger.Warning("[SchedulesEndpointHandlers.{Action}] validation failed", action);
            return TypedResults.ValidationProblem(validation.ToDictionary(), "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IScheduleService>();
        try
        {
            // The schedule returned by either service method is sent back with 200 so the client
            // sees its resulting state.
            var response = pause ? service.Pause(request) : service.Resume(request);
            return TypedResults.Ok(new DataResult<ScheduleResponse>(response));
        }
        catch (ProjectNotFoundException)
        {
            logger.Warning("[SchedulesEndpointHandlers.{Action}] project not found {ProjectId}", action, request.Id);
            return ProjectNotFound();
        }
    }

    /// <summary>
    /// Shared by all four handlers that can hit a missing project, so the message and error_code
    /// project_not_found stay identical across endpoints.
    /// </summary>
    private static ProblemHttpResult ProjectNotFound()
        => TypedResults.Problem(
            "Project not found.",
            statusCode: StatusCodes.Status404NotFound,
            title: "Not Found",
            extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
}
