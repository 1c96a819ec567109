/*
 * Serves read requests for projects: a single project by id, and a filtered, paged list. Each
 * handler pulls its logger and service from the request's service provider, logs the call, and
 * maps core results into response records. Get turns a missing project into a 404 problem with a
 * machine-readable error code. List validates the paging request before calling the service and
 * works out the page count itself.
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
    public static Results<Ok<DataResult<ProjectResponse>>, ValidationProblem, ProblemHttpResult> Get(
        HttpContext httpContext,
        string id)
    {
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();
        logger.Information("[{Handler}] Getting project {ProjectId}", nameof(ProjectsEndpointHandlers) + "." + nameof(Get), id);

        IGetProjectByIdService service = httpContext.RequestServices.GetRequiredService<IGetProjectByIdService>();
        // The id goes to the service unchecked, and a null result is treated as not found.
        ProjectDetail? project = service.Execute(id);

        if (project is null)
        {
            logger.Warning("[{Handler}] Project {ProjectId} not found", nameof(ProjectsEndpointHandlers) + "." + nameof(Get), id);
            // The error_code extension lets clients tell a missing project apart from other 404s
            // without parsing the detail text.
            return TypedResults.Problem(
                detail: "Project not found.",
                title: "Not Found",
                statusCode: StatusCodes.Status404NotFound,
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }

        logger.Information("[{Handler}] Found project {ProjectId}", nameof(ProjectsEndpointHandlers) + "." + nameof(Get), id);
        return TypedResults.Ok(new DataResult<ProjectResponse>(new ProjectResponse(
            project.ProjectId, project.Name, project.Url, project.Description,
            project.AuditCount, project.IsDemoProject, project.CreatedAt, project.LastAuditedAt,
            project.Schedule is null ? null : new ProjectScheduleResponse(
                project.Schedule.RepeatPattern, project.Schedule.NextScheduledRun))));
    }

    /// <summary>
    /// Page and pageSize fall back to 1 and 20 when the query string omits them.
    /// </summary>
    public static Results<Ok<PageResult<ProjectListItemResponse>>, ValidationProblem> List(
        HttpContext httpContext,
        int page = 1,
        int pageSize = 20,
        string? filter = null)
    {
        var request = new ListProjectsRequest(page, pageSize, filter);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();
        logger.Information("[{Handler}] Listing projects page {Page} pageSize {PageSize} filter {Filter}",
            nameof(ProjectsEndpointHandlers) + "." + nameof(List), request.Page, request.PageSize, request.Filter);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ListProjectsRequest>>();
        // Validation runs before the service, so a rejected request never reaches it and its field
        // errors come back as a validation problem.
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[{Handler}] Validation failed", nameof(ProjectsEndpointHandlers) + "." + nameof(List));
            return TypedResults.ValidationProblem(validationResult.ToDictionary());
        }

        var service = httpContext.RequestServices.GetRequiredService<IListProjectsService>();
        var result = service.Execute(request);
        // Pages are rounded up: 45 items at pageSize 20 gives 2.25, so 3 pages; no items gives 0.
        var totalPages = result.TotalItems == 0
            ? 0
            : (int)Math.Ceiling(result.TotalItems / (double)request.PageSize);
        logger.Information("[{Handler}] Projects listed - found {Count}",
            nameof(ProjectsEndpointHandlers) + "." + nameof(List), result.TotalItems);

        return TypedResults.Ok(new PageResult<ProjectListItemResponse>(
            result.Items.Select(project => new ProjectListItemResponse(
                project.ProjectId, project.Name, project.CreatedAt, project.LastAuditedAt)),
            new PaginationMetadata(request.Page, request.PageSize, result.TotalItems, totalPages),
            request.Filter ?? string.Empty));
    }
}
