/*
 * Minimal-API handlers for project resources. Each handler builds a request record from route,
 * query or body values and resolves a logger, a FluentValidation validator and IProjectService
 * from the request's service provider. It validates before resolving the service, so invalid input
 * returns a 400 ValidationProblem and never reaches IProjectService. A valid request goes to the
 * service, and its result is wrapped in a DataResult or PageResult envelope.
 * ProjectNotFoundException becomes a 404 problem with error_code project_not_found, and Delete
 * also maps AuditAlreadyRunningException to a 409.
 */
using System;
using System.Collections.Generic;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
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
    /// Query keys are snake_case, and absent keys fall back to page 1 and 20 items per page. Only
    /// the validator checks ranges here; nothing in this method clamps them.
    /// </summary>
    public static Results<Ok<PageResult<ProjectListItemResponse>>, ValidationProblem> List(
        HttpContext httpContext,
        [FromQuery(Name = "page")] int page = 1,
        [FromQuery(Name = "page_size")] int pageSize = 20,
        [FromQuery(Name = "search")] string? search = null)
    {
        var request = new ListProjectsRequest(page, pageSize, search);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();

        // The search text itself is not logged, only whether one was supplied.
        logger.Information(
            "[ProjectsEndpointHandlers.List] page {Page} page_size {PageSize} search {HasSearch}",
            request.Page, request.PageSize, request.Search is not null);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ListProjectsRequest>>();
        var validation = validator.Validate(request);

        // ToDictionary groups the validator's messages by property name, which is the shape
        // ValidationProblem puts in its errors member.
        if (!validation.IsValid)
        {
            logger.Warning("[ProjectsEndpointHandlers.List] validation failed");
            return TypedResults.ValidationProblem(validation.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IProjectService>();
        var result = service.List(request);

        // The division is done in double so Ceiling sees the remainder: 45 items at 20 per page
        // gives 2.25, which rounds up to 3 pages, where integer division would give 2. Zero items
        // yields 0 pages through the explicit branch.
        var totalPages = result.TotalItems == 0
            ? 0
            : (int)Math.Ceiling(result.TotalItems / (double)request.PageSize);

        // The requested page is echoed as given, so asking for page 5 of 3 still returns 200 with
        // whatever items the service returned for it.
        return TypedResults.Ok(new PageResult<ProjectListItemResponse>(
            result.Items,
            new PaginationMetadata(request.Page, request.PageSize, result.TotalItems, totalPages)));
    }

    /// <summary>
    /// The id arrives as a raw route string and is checked by the GetProjectRequest validator, the
    /// same validator that GetSettings and Delete use.
    /// </summary>
    public static Results<Ok<DataResult<ProjectResponse>>, ValidationProblem, ProblemHttpResult> Get(
        HttpContext httpContext,
        string id)
    {
        var request = new GetProjectRequest(id);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();

        logger.Information(
            "[ProjectsEndpointHandlers.Get] id {Id}", request.Id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetProjectRequest>>();
        var validation = validator.Validate(request);

        if (!validation.IsValid)
        {
            logger.Warning("[ProjectsEndpointHandlers.Get] validation failed");
            return TypedResults.ValidationProblem(validation.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IProjectService>();

        // Only ProjectNotFoundException is turned into a response here; any other exception from
        // the service propagates out of the handler.
        try
        {
            var project = service.Get(request);

            return TypedResults.Ok(new DataResult<ProjectResponse>(project));
        }
        catch (ProjectNotFoundException)
        {
            logger.Warning("[ProjectsEndpointHandlers.Get] project not found {Id}", request.Id);

            // The response is a problem-details body with title, detail and status 404, plus an
            // error_code extension member that clients can match on instead of the detail text.
            return TypedResults.Problem(
                detail: "Project not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }
    }

    /// <summary>
    /// Takes the same id-only request and validation path as Get, but asks the service for the
    /// project's settings rather than the project itself.
    /// </summary>
    public static Results<Ok<DataResult<ProjectSettingsResponse>>, ValidationProblem, ProblemHttpResult> GetSettings(
        HttpContext httpContext,
        string id)
    {
        var request = new GetProjectRequest(id);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();

        logger.Information(
            "[ProjectsEndpointHandlers.GetSettings] id {Id}", request.Id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetProjectRequest>>();
        var validation = validator.Validate(request);

        if (!validation.IsValid)
        {
            logger.Warning("[ProjectsEndpointHandlers.GetSettings] validation failed");
            return TypedResults.ValidationProblem(validation.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IProjectService>();

        try
        {
            var settings = service.GetSettings(request);

            return TypedResults.Ok(new DataResult<ProjectSettingsResponse>(settings));
        }
        catch (ProjectNotFoundException)
        {
            logger.Warning("[ProjectsEndpointHandlers.GetSettings] project not found {Id}", request.Id);

            return TypedResults.Problem(
                detail: "Project not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }
    }

    /// <summary>
    /// The body binds straight into CreateProjectRequest. No existing project is looked up, so
    /// there is no not-found case and the result union has no ProblemHttpResult.
    /// </summary>
    public static Results<Created<DataResult<ProjectResponse>>, ValidationProblem>
        Create(HttpContext httpContext, [FromBody] CreateProjectRequest request)
    {
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();

        // Records only whether a name was sent: "absent" for null or empty, otherwise "present".
        logger.Information(
            "[ProjectsEndpointHandlers.Create] name {HasName}",
            string.IsNullOrEmpty(request.Name) ? "absent" : "present");

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<CreateProjectRequest>>();
        var validation = validator.Validate(request);

        if (!validation.IsValid)
        {
            logger.Warning("[ProjectsEndpointHandlers.Create] validation failed");
            return TypedResults.ValidationProblem(validation.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IProjectService>();
        var created = service.Create(request);

        // The Location header is built from the id the service assigned, using the same path shape
        // the Get route serves, and the 201 body carries the created project.
        return TypedResults.Created(
            $"/api/v1/projects/{created.Id}",
            new DataResult<ProjectResponse>(created));
    }

    /// <summary>
    /// The route id and the body fields are merged into one UpdateProjectRequest, so the validator
    /// checks them together.
    /// </summary>
    public static Results<Ok<DataResult<ProjectResponse>>, ValidationProblem, ProblemHttpResult> Update(
        HttpContext httpContext,
        string id,
        [FromBody] UpdateProjectBody body)
    {
        // Properties missing from the JSON body bind as null through UpdateProjectBody's defaults;
        // how a null field is handled is left to the validator and the service.
        var request = new UpdateProjectRequest(id, body.Name, body.Url, body.Description);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();

        logger.Information(
            "[ProjectsEndpointHandlers.Update] id {Id}", request.Id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<UpdateProjectRequest>>();
        var validation = validator.Validate(request);

        if (!validation.IsValid)
        {
            logger.Warning("[ProjectsEndpointHandlers.Update] validation failed");
            return TypedResults.ValidationProblem(validation.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IProjectService>();

        try
        {
            var updated = service.Update(request);

            return TypedResults.Ok(new DataResult<ProjectResponse>(updated));
        }
        catch (ProjectNotFoundException)
        {
            logger.Warning("[ProjectsEndpointHandlers.Update] project not found {Id}", request.Id);

            return TypedResults.Problem(
                detail: "Project not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }
    }

    /// <summary>
    /// Delete reuses the id-only GetProjectRequest and its validator, since only the id is needed.
    /// </summary>
    public static Results<NoContent, ValidationProblem, ProblemHttpResult> Delete(
        HttpContext httpContext,
        string id)
    {
        var request = new GetProjectRequest(id);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();

        logger.Information(
            "[ProjectsEndpointHandlers.Delete] id {Id}", request.Id);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetProjectRequest>>();
        var validation = validator.Validate(request);

        if (!validation.IsValid)
        {
            logger.Warning("[ProjectsEndpointHandlers.Delete] validation failed");
            return TypedResults.ValidationProblem(validation.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IProjectService>();

        try
        {
            service.Delete(request);

            // On success the response is 204 with no body.
            return TypedResults.NoContent();
        }
        catch (ProjectNotFoundException)
        {
            logger.Warning("[ProjectsEndpointHandlers.Delete] project not found {Id}", request.Id);

            return TypedResults.Problem(
                detail: "Project not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }
        catch (AuditAlreadyRunningException)
        {
            // When the service refuses deletion because an audit is running, the result is 409
            // Conflict rather than 404, with error_code audit_already_running so clients can tell
            // the two failures apart.
            logger.Warning(
                "[ProjectsEndpointHandlers.Delete] project has running audit {Id}", request.Id);

            return TypedResults.Problem(
                detail: "Project has a running audit and cannot be deleted.",
                statusCode: StatusCodes.Status409Conflict,
                title: "Conflict",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_already_running" });
        }
    }

    /// <summary>
    /// The whole settings payload from the body is paired with the route id, and the combined
    /// request is validated as a unit.
    /// </summary>
    public static Results<Ok<DataResult<ProjectSettingsResponse>>, ValidationProblem, ProblemHttpResult>
        UpdateSettings(
            HttpContext httpContext,
            string id,
            [FromBody] ProjectSettingsInput settings)
    {
        var request = new UpdateProjectSettingsRequest(id, settings);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();

        logger.Information(
            "[ProjectsEndpointHandlers.UpdateSettings] id {Id}", request.Id);

        var validator =
            httpContext.RequestServices.GetRequiredService<IValidator<UpdateProjectSettingsRequest>>();
        var validation = validator.Validate(request);

        if (!validation.IsValid)
        {
            logger.Warning("[ProjectsEndpointHandlers.UpdateSettings] validation failed");
            return TypedResults.ValidationProblem(validation.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IProjectService>();

        try
        {
            // Returns the settings as the service reports them after the update, not the input
            // echoed back.
            var updated = service.UpdateSettings(request);

            return TypedResults.Ok(new DataResult<ProjectSettingsResponse>(updated));
        }
        catch (ProjectNotFoundException)
        {
            logger.Warning(
                "[ProjectsEndpointHandlers.UpdateSettings] project not found {Id}", request.Id);

            return TypedResults.Problem(
                detail: "Project not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }
    }

    /// <summary>
    /// Body shape for Update. It has no id, because the id comes from the route, and every field
    /// defaults to null so a client can send any subset of them.
    /// </summary>
    public sealed record UpdateProjectBody(string? Name = null, string? Url = null, string? Description = null);
}
