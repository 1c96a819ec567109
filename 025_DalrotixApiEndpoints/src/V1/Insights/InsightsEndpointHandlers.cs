/*
 * Serve an audit's insights: a filtered, sorted, paged hint list, and the categories present with
 * their counts. Both handlers follow one sequence. They build the request record, log it, validate
 * it with the registered FluentValidation validator, then resolve IInsightService from request
 * services and call it. A missing audit maps to 404 and an unfinished audit to 409, each with an
 * error_code extension; other exceptions are not caught.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Hints.Responses;
using Dalrotix.Api.Abstractions.V1.Insights.Requests;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.Insights;
using FluentValidation;

namespace Dalrotix.Api.Endpoints.V1.Insights;

public static class InsightsEndpointHandlers
{
    /// <summary>
    /// When a value is absent from the query, the request gets an empty category, page 1, size 20,
    /// no severity, sort by severity, descending order and status triggered. These defaults are
    /// what the validator and the service receive.
    /// </summary>
    public static Results<Ok<ComparisonPageResult<HintResponse>>, ValidationProblem, ProblemHttpResult> List(
        HttpContext httpContext,
        string auditId,
        [FromQuery(Name = "category")] string? category = "",
        [FromQuery(Name = "page")] int page = 1,
        [FromQuery(Name = "page_size")] int pageSize = 20,
        [FromQuery(Name = "severity")] string? severity = null,
        [FromQuery(Name = "sort")] string sort = "severity",
        [FromQuery(Name = "order")] string order = "desc",
        [FromQuery(Name = "status")] string status = "triggered")
    {
        var request = new ListInsightsRequest(auditId, category, page, pageSize, severity, sort, order, status);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        // For severity, only whether a filter was given is logged, as a boolean; the value itself
        // is not written to the log.
        logger.Information(
            "[InsightsEndpointHandlers.List] audit_id {AuditId} category {Category} page {Page} page_size {PageSize} severity {HasSeverity} sort {Sort} order {Order} status {Status}",
            request.AuditId, request.Category, request.Page, request.PageSize, request.Severity is not null, request.Sort, request.Order, request.Status);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ListInsightsRequest>>();
        var validation = validator.Validate(request);
        if (!validation.IsValid)
        {
            logger.Warning("[InsightsEndpointHandlers.List] validation failed");
            // Invalid input returns 400 with per-property errors before the service is resolved.
            return TypedResults.ValidationProblem(validation.ToDictionary(), "Submitted data was not valid.", (string?)null, (string?)null, (string?)null, (IEnumerable<KeyValuePair<string, object?>>?)null);
        }

        var service = httpContext.RequestServices.GetRequiredService<IInsightService>();
        try
        {
            var result = service.List(request);
            // Ceiling division in double: 41 items at page size 20 gives 2.05, reported as 3
            // pages. Zero items gives 0 without dividing.
            var totalPages = result.TotalItems == 0
                ? 0
                : (int)Math.Ceiling((double)result.TotalItems / request.PageSize);
            // Besides the items and pagination, the response carries the service's HasPrevious
            // flag and PreviousAuditId.
            return TypedResults.Ok(new ComparisonPageResult<HintResponse>(
                result.Items,
                result.HasPrevious,
                result.PreviousAuditId,
                new PaginationMetadata(request.Page, request.PageSize, result.TotalItems, totalPages)));
        }
        catch (AuditNotFoundException)
        {
            logger.Warning("[InsightsEndpointHandlers.List] audit not found {AuditId}", request.AuditId);
            return TypedResults.Problem("Audit not found.", statusCode: 404, title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
        catch (AuditNotFinishedException exception)
        {
            logger.Warning("[InsightsEndpointHandlers.List] audit not finished {AuditId}", request.AuditId);
            // The 409 detail is the exception's own message, while the 404 branch uses fixed text.
            return TypedResults.Problem(exception.Message, statusCode: 409, title: "Conflict",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_finished" });
        }
    }

    /// <summary>
    /// Returns the categories wrapped in a DataResult with no pagination. It has the same
    /// validation and error mapping as List, so an unfinished audit yields 409 here too.
    /// </summary>
    public static Results<Ok<DataResult<IReadOnlyList<HintCategoryResponse>>>, ValidationProblem, ProblemHttpResult> ListCategories(
        HttpContext httpContext,
        string auditId)
    {
        var request = new ListInsightCategoriesRequest(auditId);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information("[InsightsEndpointHandlers.ListCategories] audit_id {AuditId}", request.AuditId);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ListInsightCategoriesRequest>>();
        var validation = validator.Validate(request);
        if (!validation.IsValid)
        {
            logger.Warning("[InsightsEndpointHandlers.ListCategories] validation failed");
            return TypedResults.ValidationProblem(validation.ToDictionary(), "Submitted data was not valid.", (string?)null, (string?)null, (string?)null, (IEnumerable<KeyValuePair<string, object?>>?)null);
        }

        var service = httpContext.RequestServices.GetRequiredService<IInsightService>();
        try
        {
            var result = service.ListCategories(request);
            return TypedResults.Ok(new DataResult<IReadOnlyList<HintCategoryResponse>>(result.Items));
        }
        catch (AuditNotFoundException)
        {
            logger.Warning("[InsightsEndpointHandlers.ListCategories] audit not found {AuditId}", request.AuditId);
            return TypedResults.Problem("Audit not found.", statusCode: 404, title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
        catch (AuditNotFinishedException exception)
        {
            logger.Warning("[InsightsEndpointHandlers.ListCategories] audit not finished {AuditId}", request.AuditId);
            return TypedResults.Problem(exception.Message, statusCode: 409, title: "Conflict",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_finished" });
        }
    }
}
