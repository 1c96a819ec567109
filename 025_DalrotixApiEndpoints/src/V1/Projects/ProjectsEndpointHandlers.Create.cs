/*
 * Creates a project from a posted body. It validates the body, hands it to ICreateProjectService,
 * and answers 201 Created with the new project and a location built from its id. A failed
 * validation returns a validation problem and the service is never resolved. The result type has
 * no not-found or problem case, so anything the service throws propagates out of the handler.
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
    public static Results<Created<DataResult<ProjectResponse>>, ValidationProblem> Create(
        HttpContext httpContext,
        CreateProjectRequest request)
    {
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();
        logger.Information("[{Handler}] Creating project name {Name} url {Url}",
            nameof(ProjectsEndpointHandlers) + "." + nameof(Create), request.Name, request.Url);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<CreateProjectRequest>>().Validate(request);
        if (!validator.IsValid)
        {
            logger.Warning("[{Handler}] Validation failed", nameof(ProjectsEndpointHandlers) + "." + nameof(Create));
            return TypedResults.ValidationProblem(validator.ToDictionary());
        }

        var service = httpContext.RequestServices.GetRequiredService<ICreateProjectService>();
        ProjectDetail project = service.Create(request);

        logger.Information("[{Handler}] Project created {ProjectId}", nameof(ProjectsEndpointHandlers) + "." + nameof(Create), project.ProjectId);
        // The location is a fixed literal path joined with the new id; for example, id abc gives
        // /v1/projects/abc. The body uses the same ProjectResponse mapping as Get and Update, and
        // a null schedule stays null.
        return TypedResults.Created(
            $"/v1/projects/{project.ProjectId}",
            new DataResult<ProjectResponse>(new ProjectResponse(
                project.ProjectId, project.Name, project.Url, project.Description,
                project.AuditCount, project.IsDemoProject, project.CreatedAt, project.LastAuditedAt,
                project.Schedule is null ? null : new ProjectScheduleResponse(
                    project.Schedule.RepeatPattern, project.Schedule.NextScheduledRun))));
    }
}
