/*
 * Serve the two read endpoints for a project's history: a paged list and a single record. Each
 * handler builds a request record from route and query values and logs it. It then runs the
 * registered FluentValidation validator, and only after that resolves IHistoryService from the
 * request's service provider and calls it. A missing project or record thrown by the service
 * becomes a 404 problem response carrying an error_code extension; any other exception propagates
 * to the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using FluentValidation;
using Microsoft.AspNetCore.Http.HttpResults;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.History.Requests;
using Dalrotix.Api.Core.History;
using Dalrotix.Api.Core.Projects;
using Microsoft.AspNetCore.Mvc;

namespace Dalrotix.Api.Endpoints.V1.History;

public static class HistoryEndpointHandlers
{
    /// <summary>
    /// Absent query values fall back to page 1, size 20 and no date range, sort or order. The
    /// result union lists what the handler returns: 200 with a page, a 400 validation problem, or a
    /// 404 problem.
    /// </summary>
    public static Results<Ok<PageResult<JsonObject>>, ValidationProblem, ProblemHttpResult> List(
        HttpContext httpContext,
        string projectId,
        [FromQuery(Name = "page")] int page = 1,
        [FromQuery(Name = "page_size")] int pageSize = 20,
        [FromQuery(Name = "start_date_from")] DateTime? startDateFrom = null,
        [FromQuery(Name = "start_date_to")] DateTime? startDateTo = null,
        [FromQuery(Name = "sort")] string? sort = null,
        [FromQuery(Name = "order")] string? order = null)
    {
        var request = new ListHistoryRequest(projectId, page, pageSize, startDateFrom, startDateTo, sort, order);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information(
            "[HistoryEndpointHandlers.List] project_id {ProjectId} page {Page} page_size {PageSize}",
            request.ProjectId, request.Page, request.PageSize);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ListHistoryRequest>>();
        var validation = validator.Validate(request);
        if (!validation.IsValid)
        {
            logger.Warning("[HistoryEndpointHandlers.List] validation failed");
            // A failed validation returns 400 with errors keyed by property name and a fixed
            // detail text; instance, title, type and extensions are passed as typed nulls so they
            // stay unset. The service is never resolved on this path.
            return TypedResults.ValidationProblem(validation.ToDictionary(), "Submitted data was not valid.", (string?)null, (string?)null, (string?)null, (IEnumerable<KeyValuePair<string, object?>>?)null);
        }

        var service = httpContext.RequestServices.GetRequiredService<IHistoryService>();
        try
        {
            var result = service.List(request);
            // The page count is a ceiling division done in double so the remainder isn't
            // truncated: 45 items at page size 20 gives 2.25, rounded up to 3. Zero items
            // short-circuits to 0 pages without dividing.
            var totalPages = result.TotalItems == 0
                ? 0
                : (int)Math.Ceiling((double)result.TotalItems / request.PageSize);
            // The pagination metadata echoes the requested page and size rather than values
            // reported by the service.
            return TypedResults.Ok(new PageResult<JsonObject>(
                result.Items,
                new PaginationMetadata(request.Page, request.PageSize, result.TotalItems, totalPages)));
        }
        catch (ProjectNotFoundException)
        {
            // Only a missing project is translated here; the list call has no record-level 404.
            logger.Warning("[HistoryEndpointHandlers.List] project not found {ProjectId}", request.ProjectId);
            return TypedResults.Problem("Project not found.", statusCode: 404, title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }
    }

    /// <summary>
    /// Fetches one history record by two route ids, both checked by the validator before the
    /// service sees them; there are no query parameters.
    /// </summary>
    public static Results<Ok<DataResult<JsonObject>>, ValidationProblem, ProblemHttpResult> Get(
        HttpContext httpContext,
        string projectId,
        string historyId)
    {
        var request = new GetHistoryRequest(projectId, historyId);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information(
            "[HistoryEndpointHandlers.Get] project_id {ProjectId} history_id {HistoryId}",
            request.ProjectId, request.HistoryId);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<GetHistoryRequest>>();
        var validation = validator.Validate(request);
        if (!validation.IsValid)
        {
            logger.Warning("[HistoryEndpointHandlers.Get] validation failed");
            return TypedResults.ValidationProblem(validation.ToDictionary(), "Submitted data was not valid.", (string?)null, (string?)null, (string?)null, (IEnumerable<KeyValuePair<string, object?>>?)null);
        }

        var service = httpContext.RequestServices.GetRequiredService<IHistoryService>();
        try
        {
            return TypedResults.Ok(new DataResult<JsonObject>(service.Get(request)));
        }
        catch (ProjectNotFoundException)
        {
            logger.Warning("[HistoryEndpointHandlers.Get] project not found {ProjectId}", request.ProjectId);
            return TypedResults.Problem("Project not found.", statusCode: 404, title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "project_not_found" });
        }
        catch (HistoryNotFoundException)
        {
            // A missing record gets its own error_code, so a client can tell it apart from a
            // missing project even though both return 404 Not Found.
            logger.Warning("[HistoryEndpointHandlers.Get] history not found {HistoryId}", request.HistoryId);
            return TypedResults.Problem("History record not found.", statusCode: 404, title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "history_not_found" });
        }
    }
}
