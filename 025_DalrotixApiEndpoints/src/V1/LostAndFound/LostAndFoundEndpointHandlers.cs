/*
 * Serves two read-only GET handlers that list the changes between an audit and its previous audit:
 * one at hint level, one at URL level. Each handler packs the route and query values into a
 * request record, logs it, and validates it with a FluentValidation validator taken from the
 * request's service provider. On success it calls ILostAndFoundService and wraps the items with
 * the previous-audit information and pagination metadata. A failed validation returns a validation
 * problem before the service is even resolved. An AuditNotFoundException from the service becomes
 * a 404 problem with error code audit_not_found.
 */
using FluentValidation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.LostAndFound.Requests;
using Dalrotix.Api.Abstractions.V1.LostAndFound.Responses;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.LostAndFound;

namespace Dalrotix.Api.Endpoints.V1.LostAndFound;

public static class LostAndFoundEndpointHandlers
{
    /// <summary>
    /// Hint listing defaults to page 1 and 20 items per page. The type, category, sort and order
    /// filters are optional and stay null when they are absent from the query string.
    /// </summary>
    public static Results<Ok<LostAndFoundPageResult<LostAndFoundHintResponse>>, ValidationProblem, ProblemHttpResult>
        ListHints(
            HttpContext httpContext,
            string auditId,
            [FromQuery(Name = "page")] int page = 1,
            [FromQuery(Name = "page_size")] int pageSize = 20,
            [FromQuery(Name = "type")] string? type = null,
            [FromQuery(Name = "category")] string? category = null,
            [FromQuery(Name = "sort")] string? sort = null,
            [FromQuery(Name = "order")] string? order = null)
    {
        var request = new ListLostAndFoundHintsRequest(auditId, page, pageSize, type, category, sort, order);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();
        // Only whether type and category were supplied is logged, as booleans, not their values.
        logger.Information(
            "[LostAndFoundEndpointHandlers.ListHints] audit_id {AuditId} page {Page} page_size {PageSize} type {HasType} category {HasCategory}",
            request.AuditId, request.Page, request.PageSize, request.Type is not null, request.Category is not null);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ListLostAndFoundHintsRequest>>()
            .Validate(request);
        // Validation runs before the service is resolved, so an invalid request never reaches
        // ILostAndFoundService. The response carries the validator's errors grouped by property
        // name.
        if (!validator.IsValid)
        {
            logger.Warning("[LostAndFoundEndpointHandlers.ListHints] validation failed");
            return TypedResults.ValidationProblem(validator.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<ILostAndFoundService>();

        try
        {
            var result = service.ListHints(request);
            // Page count rounds up: 45 items at page size 20 gives 45 / 20.0 = 2.25, so 3 pages.
            // Zero items gives 0 pages without dividing. The count uses the page size the client
            // asked for.
            var totalPages = result.TotalItems == 0
                ? 0
                : (int)Math.Ceiling(result.TotalItems / (double)request.PageSize);

            return TypedResults.Ok(new LostAndFoundPageResult<LostAndFoundHintResponse>(
                result.Items,
                result.HasPreviousAudit,
                result.PreviousAuditId,
                new PaginationMetadata(request.Page, request.PageSize, result.TotalItems, totalPages)));
        }
        catch (AuditNotFoundException)
        {
            // Only AuditNotFoundException is turned into a response here; any other exception from
            // the service leaves the handler uncaught.
            logger.Warning("[LostAndFoundEndpointHandlers.ListHints] audit not found {AuditId}", request.AuditId);
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
    }

    /// <summary>
    /// URL listing defaults to 50 items per page rather than the hint listing's 20, and filters by
    /// the optional state and url_filter_id values.
    /// </summary>
    public static Results<Ok<LostAndFoundPageResult<LostAndFoundUrlResponse>>, ValidationProblem, ProblemHttpResult>
        ListUrls(
            HttpContext httpContext,
            string auditId,
            [FromQuery(Name = "page")] int page = 1,
            [FromQuery(Name = "page_size")] int pageSize = 50,
            [FromQuery(Name = "state")] string? state = null,
            [FromQuery(Name = "url_filter_id")] string? urlFilterId = null)
    {
        var request = new ListLostAndFoundUrlsRequest(auditId, page, pageSize, state, urlFilterId);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();
        logger.Information(
            "[LostAndFoundEndpointHandlers.ListUrls] audit_id {AuditId} page {Page} page_size {PageSize} state {HasState} url_filter_id {HasUrlFilterId}",
            request.AuditId, request.Page, request.PageSize, request.State is not null, request.UrlFilterId is not null);

        var validator = httpContext.RequestServices.GetRequiredService<IValidator<ListLostAndFoundUrlsRequest>>()
            .Validate(request);
        if (!validator.IsValid)
        {
            logger.Warning("[LostAndFoundEndpointHandlers.ListUrls] validation failed");
            return TypedResults.ValidationProblem(validator.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<ILostAndFoundService>();

        try
        {
            var result = service.ListUrls(request);
            // Same round-up rule as ListHints: 120 items at page size 50 gives 2.4, so 3 pages.
            var totalPages = result.TotalItems == 0
                ? 0
                : (int)Math.Ceiling(result.TotalItems / (double)request.PageSize);

            return TypedResults.Ok(new LostAndFoundPageResult<LostAndFoundUrlResponse>(
                result.Items,
                result.HasPreviousAudit,
                result.PreviousAuditId,
                new PaginationMetadata(request.Page, request.PageSize, result.TotalItems, totalPages)));
        }
        catch (AuditNotFoundException)
        {
            logger.Warning("[LostAndFoundEndpointHandlers.ListUrls] audit not found {AuditId}", request.AuditId);
            return TypedResults.Problem(
                detail: "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" });
        }
    }
}
