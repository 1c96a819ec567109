/*
 * Partially updates a project's name, url or description from a PATCH body, merging it with the
 * route id into an UpdateProjectRequest. The request is validated and then passed to
 * IUpdateProjectService. A null result gives a 404 problem with code project_not_found. A returned
 * project gives 200 with the same ProjectResponse shape that Get and Create build.
 */
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Projects.Requests;
using Dalrotix.Api.Abstractions.V1.Projects.Responses;
using Dalrotix.Api.Core.Projects;

namespace Dalrotix.Api.Endpoints.V1.Projects;

public static partial class ProjectsEndpointHandlers
{
    /// <summary>
    /// Every field is optional and defaults to null, so a field left out of the body is null in the
    /// request.
    /// </summary>
    public sealed record UpdateProjectBody(string? Name = null, string? Url = null, string? Description = null);

    public static Results<Ok<DataResult<ProjectResponse>>, ValidationProblem, ProblemHttpResult> Update(
        HttpContext httpContext,
        string id,
        UpdateProjectBody? body)
    {
        // A missing body is allowed: the null-conditional access turns each field into null, so
        // the request carries only the id and validation decides whether that is acceptable.
        var request = new UpdateProjectRequest(id, body?.Name, body?.Url, body?.Description);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();
        logger.Information("[{Handler}] Updating project {ProjectId}", nameof(ProjectsEndpointHandlers) + "." + nameof(Update), id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<UpdateProjectRequest>>().Validate(request);
        if (!validator.IsValid)
        {
            logger.Warning("[{Handler}] Validation failed", nameof(ProjectsEndpointHandlers) + "." + nameof(Update));
            return TypedResults.ValidationProblem(validator.ToDictionary());
        }

        var service = httpContext.RequestServices.GetRequiredService<IUpdateProjectService>();
        ProjectDetail? project = service.Execute(request);

        // Not-found is checked after validation, so an invalid body for an unknown id yields a
        // validation problem, not a 404.
        if (project is null)
        {
            logger.Warning("[{Handler}] Project {ProjectId} not found", nameof(ProjectsEndpointHandlers) + "." + nameof(Update), id);
            return TypedResults.Problem(
                detail: "Project not found.",
                title: "Not Found",
                statusCode: StatusCodes.Status404NotFound,
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }

        logger.Information("[{Handler}] Project updated {ProjectId}", nameof(ProjectsEndpointHandlers) + "." + nameof(Update), id);
        return TypedResults.Ok(new DataResult<ProjectResponse>(new ProjectResponse(
            project.ProjectId, project.Name, project.Url, project.Description,
            project.AuditCount, project.IsDemoProject, project.CreatedAt, project.LastAuditedAt,
            project.Schedule is null ? null : new ProjectScheduleResponse(
                project.Schedule.RepeatPattern, project.Schedule.NextScheduledRun))));
    }
}
