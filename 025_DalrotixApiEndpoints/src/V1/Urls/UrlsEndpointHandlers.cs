/*
 * Builds a request record from the route, query string or body, then logs it, validates it and
 * passes it to the URL service, mapping the outcome to an HTTP result. Both handlers resolve the
 * logger, validator and service from the request's service provider. Both follow the same order:
 * build, log, validate, call. A failed validation returns before the service is even resolved.
 * Known service exceptions become 404 or 400 problem responses that carry an error_code extension,
 * and any other exception propagates out of the handler.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Urls.Requests;
using Dalrotix.Api.Abstractions.V1.Urls.Responses;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.Urls;

namespace Dalrotix.Api.Endpoints.V1.Urls;

/// <summary>
/// Delegate handlers for the V1 URLs module.
/// </summary>
public static class UrlsEndpointHandlers
{
    /// <summary>
    /// Handles <c>POST /v1/audits/{auditId}/urls/query</c>.
    /// </summary>
    /// <param name="httpContext">Current HTTP context.</param>
    /// <param name="auditId">Audit ID from route.</param>
    /// <param name="body">Query parameters from the request body.</param>
    public static Results<Ok<UrlQueryResponse>, ValidationProblem, ProblemHttpResult> Query(
        HttpContext httpContext,
        string auditId,
        [FromBody] UrlQueryBody? body)
    {
        // A missing body or missing field falls back to these defaults before validation, so the
        // validator checks the effective values. For example, an empty body becomes page size 50,
        // no filter, no cursor, and a request that includes the total count.
        var request = new QueryUrlsRequest(
            auditId,
            body?.Filter,
            body?.Columns,
            body?.Sort,
            body?.PageSize ?? 50,
            body?.Cursor,
            body?.IncludeTotal ?? true);

        // Only whether a filter or cursor is present gets logged, not their contents.
        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        logger.Information(
            "[UrlsEndpointHandlers.Query] audit_id {AuditId} page_size {PageSize} has_filter {HasFilter} has_cursor {HasCursor}",
            request.AuditId,
            request.PageSize,
            request.Filter is not null,
            request.Cursor is not null);

        var validator = httpContext.RequestServices.GetRequiredService<FluentValidation.IValidator<QueryUrlsRequest>>();
        var validationResult = validator.Validate(request);

        if (!validationResult.IsValid)
        {
            logger.Warning("[UrlsEndpointHandlers.Query] validation failed");
            // The validator's errors, keyed by property, form the problem's errors map.
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IUrlService>();

        try
        {
            // Rows pass through unchanged, while page size, total, next cursor and has-more are
            // regrouped into the cursor pagination metadata.
            var result = service.Query(request);
            return TypedResults.Ok(new UrlQueryResponse(
                result.Rows,
                new CursorPaginationMetadata(result.PageSize, result.TotalItems, result.NextCursor, result.HasMore)));
        }
        catch (AuditNotFoundException)
        {
            logger.Warning("[UrlsEndpointHandlers.Query] audit not found {AuditId}", request.AuditId);
            return NotFound("Audit not found.", "audit_not_found");
        }
        catch (CursorMismatchException ex)
        {
            logger.Warning("[UrlsEndpointHandlers.Query] cursor mismatch");
            // A cursor mismatch gets its own error code, whereas a malformed cursor below shares
            // the generic validation_error code; both return 400 with the exception message as
            // detail.
            return BadRequest(ex.Message, "cursor_mismatch");
        }
        catch (InvalidCursorException ex)
        {
            logger.Warning("[UrlsEndpointHandlers.Query] invalid cursor");
            return BadRequest(ex.Message, "validation_error");
        }
        catch (UrlQueryFailedException ex)
        {
            logger.Warning("[UrlsEndpointHandlers.Query] query failed: {Message}", ex.Message);
            // The IsRegexTimeout flag is the only thing that sets regex_timeout apart from other
            // query failures; both stay 400.
            return BadRequest(ex.Message, ex.IsRegexTimeout ? "regex_timeout" : "validation_error");
        }
    }

    /// <summary>
    /// Handles <c>GET /v1/audits/{auditId}/urls</c>. Resolves the URL by
    /// <paramref name="url"/> or <paramref name="urlHash"/>.
    /// </summary>
    /// <param name="httpContext">Current HTTP context.</param>
    /// <param name="auditId">Audit ID from route.</param>
    /// <param name="url">Full URL.</param>
    /// <param name="urlHash">Hash of the URL.</param>
    public static Results<Ok<DataResult<IReadOnlyDictionary<string, object?>>>, ValidationProblem, ProblemHttpResult> Get(
        HttpContext httpContext,
        string auditId,
        [FromQuery(Name = "url")] string? url = null,
        [FromQuery(Name = "url_hash")] string? urlHash = null)
    {
        // Both url and urlHash may be null here, and the registered validator decides which
        // combinations are accepted.
        var request = new GetUrlRequest(auditId, url, urlHash);

        var logger = httpContext.RequestServices.GetRequiredService<Serilog.ILogger>();
        // Only whether the lookup is by hash gets logged, never the URL itself.
        logger.Information(
            "[UrlsEndpointHandlers.Get] audit_id {AuditId} by_hash {ByHash}",
            request.AuditId,
            request.UrlHash is not null);

        var validator = httpContext.RequestServices.GetRequiredService<FluentValidation.IValidator<GetUrlRequest>>();
        var validationResult = validator.Validate(request);

        if (!validationResult.IsValid)
        {
            logger.Warning("[UrlsEndpointHandlers.Get] validation failed");
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), detail: "Submitted data was not valid.");
        }

        var service = httpContext.RequestServices.GetRequiredService<IUrlService>();

        try
        {
            var detail = service.Get(request);
            // The service's column dictionary is returned wrapped in a DataResult envelope.
            return TypedResults.Ok(new DataResult<IReadOnlyDictionary<string, object?>>(detail));
        }
        catch (AuditNotFoundException)
        {
            logger.Warning("[UrlsEndpointHandlers.Get] audit not found {AuditId}", request.AuditId);
            // The two 404 cases share a status and title, so clients tell a missing audit from a
            // missing URL by error_code.
            return NotFound("Audit not found.", "audit_not_found");
        }
        catch (UrlNotFoundException)
        {
            logger.Warning("[UrlsEndpointHandlers.Get] url not found in {AuditId}", request.AuditId);
            return NotFound("URL not found.", "url_not_found");
        }
    }

    /// <summary>
    /// Both helpers build the same problem shape with a fixed title, a status and an error_code
    /// extension, so clients can branch on the code rather than on detail text.
    /// </summary>
    private static ProblemHttpResult NotFound(string detail, string errorCode) =>
        TypedResults.Problem(
            detail: detail,
            statusCode: 404,
            title: "Not Found",
            extensions: new Dictionary<string, object?> { ["error_code"] = errorCode });

    private static ProblemHttpResult BadRequest(string detail, string errorCode) =>
        TypedResults.Problem(
            detail: detail,
            statusCode: 400,
            title: "Bad Request",
            extensions: new Dictionary<string, object?> { ["error_code"] = errorCode });
}
