/*
 * Handles the two version 1 hint reads for one audit: a paged, filtered hint list and the category
 * counts. Each handler runs the same steps in order: build the request record, log its fields,
 * resolve and run the FluentValidation validator, and resolve and call IHintService only when
 * validation passes. Dependencies come from the request's service provider, not from handler
 * parameters. Service exceptions become problem details with an error_code extension: 404 for a
 * missing audit and 409 for an unfinished one. Any other exception propagates.
 */
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Hints.Requests;
using Dalrotix.Api.Abstractions.V1.Hints.Responses;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.Hints;

namespace Dalrotix.Api.Endpoints.V1.Hints;

public static class HintsEndpointHandlers
{
    /// <summary>
    /// auditId binds from the route, and the rest are query parameters. Absent ones take these
    /// defaults, so a bare request means page 1, 20 per page, sorted by severity descending,
    /// triggered hints only.
    /// </summary>
    public static Results<Ok<ComparisonPageResult<HintResponse>>, ValidationProblem, ProblemHttpResult> List(
        HttpContext httpContext,
        string auditId,
        [FromQuery(Name = "category")] string category = "",
        [FromQuery(Name = "page")] int page = 1,
        [FromQuery(Name = "page_size")] int pageSize = 20,
        [FromQuery(Name = "severity")] string? severity = null,
        [FromQuery(Name = "sort")] string sort = "severity",
        [FromQuery(Name = "order")] string order = "desc",
        [FromQuery(Name = "status")] string status = "triggered")
    {
        var request = new ListHintsRequest(
            AuditId: auditId,
            Category: category,
            Page: page,
            PageSize: pageSize,
            Severity: severity,
            Sort: sort,
            Order: order,
            Status: status);

        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        // Severity is logged only as a flag for whether it was supplied, not as its value.
        logger.Information(
            "[HintsEndpointHandlers.List] audit_id {AuditId} category {Category} page {Page} page_size {PageSize} severity {HasSeverity} sort {Sort} order {Order} status {Status}",
            request.AuditId,
            request.Category,
            request.Page,
            request.PageSize,
            request.Severity is not null,
            request.Sort,
            request.Order,
            request.Status);

        // On failure the caller gets a validation problem built from the error dictionary, and
        // IHintService is never resolved or called.
        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ListHintsRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[HintsEndpointHandlers.List] validation failed");
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var hintService = httpContext.RequestServices.GetRequiredService<IHintService>();

        try
        {
            var result = hintService.List(request);
            // The page count is rounded up: 45 items at 20 per page gives ceil(2.25) = 3. Zero
            // items short-circuits to 0 pages without dividing, and any other count assumes a
            // nonzero PageSize.
            var totalPages = result.TotalItems is 0
                ? 0
                : (int)Math.Ceiling((double)result.TotalItems / request.PageSize);

            // Page and PageSize are echoed from the request, not the result, while HasPrevious and
            // PreviousAuditId are passed through from the service.
            var response = new ComparisonPageResult<HintResponse>(
                Data: result.Items,
                HasPrevious: result.HasPrevious,
                PreviousAuditId: result.PreviousAuditId,
                Pagination: new PaginationMetadata(
                    Page: request.Page,
                    PageSize: request.PageSize,
                    TotalItems: result.TotalItems,
                    TotalPages: totalPages));
            return TypedResults.Ok(response);
        }
        catch (AuditNotFoundException)
        {
            // A missing audit maps to 404 with a fixed detail text, not the exception message.
            logger.Warning(
                "[HintsEndpointHandlers.List] audit not found {AuditId}",
                request.AuditId);
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
        catch (AuditNotFinishedException exception)
        {
            // An unfinished audit maps to 409, and here the exception's own message is sent to the
            // client as detail.
            logger.Warning(
                "[HintsEndpointHandlers.List] audit not finished {AuditId}",
                request.AuditId);
            return TypedResults.Problem(
                detail: exception.Message,
                statusCode: StatusCodes.Status409Conflict,
                title: "Conflict",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_finished" });
        }
    }

    /// <summary>
    /// Follows the same validate-then-call sequence as List, but without paging: the service's
    /// items are returned whole inside a DataResult.
    /// </summary>
    public static Results<Ok<DataResult<IReadOnlyList<HintCategoryResponse>>>, ValidationProblem, ProblemHttpResult> ListCategories(
        HttpContext httpContext,
        string auditId)
    {
        var request = new ListHintCategoriesRequest(auditId);
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information(
            "[HintsEndpointHandlers.ListCategories] audit_id {AuditId}",
            request.AuditId);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ListHintCategoriesRequest>>();
        var validationResult = validator.Validate(request);
        if (!validationResult.IsValid)
        {
            logger.Warning("[HintsEndpointHandlers.ListCategories] validation failed");
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var hintService = httpContext.RequestServices.GetRequiredService<IHintService>();

        try
        {
            var response = hintService.ListCategories(request);
            return TypedResults.Ok(new DataResult<IReadOnlyList<HintCategoryResponse>>(response.Items));
        }
        catch (AuditNotFoundException)
        {
            logger.Warning(
                "[HintsEndpointHandlers.ListCategories] audit not found {AuditId}",
                request.AuditId);
            // The error mapping mirrors List: 404 for a missing audit, and 409 with the exception
            // message for an unfinished one.
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
        catch (AuditNotFinishedException exception)
        {
            logger.Warning(
                "[HintsEndpointHandlers.ListCategories] audit not finished {AuditId}",
                request.AuditId);
            return TypedResults.Problem(
                detail: exception.Message,
                statusCode: StatusCodes.Status409Conflict,
                title: "Conflict",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_finished" });
        }
    }
}
