/*
 * Handles the two report endpoints for an audit: listing its reports and fetching one report. Each
 * handler builds a request record from the route values and resolves the logger, validator and
 * report service from the request's services on every call. It validates before resolving the
 * service, so invalid input never reaches it. It then maps the known service exceptions to problem
 * responses that carry an `error_code` extension; other exceptions are not caught here and
 * propagate.
 */
using FluentValidation;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Abstractions.Common.Responses;
using Dalrotix.Api.Abstractions.V1.Reports.Requests;
using Dalrotix.Api.Abstractions.V1.Reports.Responses;
using Dalrotix.Api.Core.Audits;
using Dalrotix.Api.Core.Reports;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Api.Endpoints.V1.Reports;

public static class ReportsEndpointHandlers
{
    /// <summary>
    /// Prefix for every log message, giving tags such as "[ReportsEndpointHandlers.List]".
    /// </summary>
    private const string ModuleLog = nameof(ReportsEndpointHandlers);

    /// <summary>
    /// Synchronous handler. It returns 200 with the reports wrapped in DataResult, a validation
    /// problem for bad input, or a 404 or 409 problem.
    /// </summary>
    public static Results<Ok<DataResult<IReadOnlyList<ReportSummaryResponse>>>, ValidationProblem, ProblemHttpResult> List(HttpContext httpContext, string auditId)
    {
        var request = new ListReportsRequest(auditId);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();

        // The doubled braces leave a literal {AuditId} in the template, so Serilog logs
        // request.AuditId as a structured property instead of baking it into the text.
        logger.Information($"[{ModuleLog}.{nameof(List)}] audit {{AuditId}}", request.AuditId);

        var validationResult = httpContext.RequestServices.GetRequiredService<IValidator<ListReportsRequest>>().Validate(request);

        if (!validationResult.IsValid)
        {
            logger.Warning($"[{ModuleLog}.{nameof(List)}] validation failed");

            // FluentValidation's ToDictionary groups error messages by property name, which is the
            // shape ValidationProblem expects.
            return TypedResults.ValidationProblem(validationResult.ToDictionary(), "Submitted data was not valid.");
        }

        var reportService = httpContext.RequestServices.GetRequiredService<IReportService>();

        try
        {
            var reports = reportService.List(request);

            return TypedResults.Ok(new DataResult<IReadOnlyList<ReportSummaryResponse>>(reports));
        }
        catch (Dalrotix.Api.Core.Reports.AuditNotFoundException)
        {
            // A missing audit gets a fixed message plus the error code, so clients should branch
            // on `error_code` rather than on the text.
            logger.Warning($"[{ModuleLog}.{nameof(List)}] audit not found {{AuditId}}", request.AuditId);

            return TypedResults.Problem(
                "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" }
            );
        }
        catch (AuditNotFinishedException exception)
        {
            // Unlike the 404 case, the client receives the exception's own message as the problem
            // detail.
            logger.Warning($"[{ModuleLog}.{nameof(List)}] audit not finished {{AuditId}}", request.AuditId);

            return TypedResults.Problem(
                exception.Message,
                statusCode: StatusCodes.Status409Conflict,
                title: "Conflict",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_finished" }
            );
        }
    }

    /// <summary>
    /// Same validate-then-call flow as List, but asynchronous, with an extra report-not-found
    /// outcome.
    /// </summary>
    public static async Task<Results<Ok<DataResult<ReportResponse>>, ValidationProblem, ProblemHttpResult>> Get(HttpContext httpContext, string auditId, string slug)
    {
        var request = new GetReportRequest(auditId, slug);
        var logger = httpContext.RequestServices.GetRequiredService<ILogger>();

        logger.Information($"[{ModuleLog}.{nameof(Get)}] audit {{AuditId}} slug {{Slug}}", request.AuditId, request.Slug);

        var validationResult = httpContext.RequestServices.GetRequiredService<IValidator<GetReportRequest>>().Validate(request);

        if (!validationResult.IsValid)
        {
            logger.Warning($"[{ModuleLog}.{nameof(Get)}] validation failed");

            return TypedResults.ValidationProblem(validationResult.ToDictionary(), "Submitted data was not valid.");
        }

        var reportService = httpContext.RequestServices.GetRequiredService<IReportService>();

        try
        {
            // Passing RequestAborted lets a client disconnect cancel the service call; the
            // resulting cancellation exception is not caught here.
            var report = await reportService.GetReportAsync(request, httpContext.RequestAborted);

            return TypedResults.Ok(new DataResult<ReportResponse>(report));
        }
        catch (Dalrotix.Api.Core.Reports.AuditNotFoundException)
        {
            logger.Warning($"[{ModuleLog}.{nameof(Get)}] audit not found {{AuditId}}", request.AuditId);

            return TypedResults.Problem(
                "Audit not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_found" }
            );
        }
        catch (ReportNotFoundException)
        {
            // A missing audit and a missing report both return 404, and only `error_code` tells
            // them apart.
            logger.Warning($"[{ModuleLog}.{nameof(Get)}] report not found {{Slug}}", request.Slug);

            return TypedResults.Problem(
                "Report not found.",
                statusCode: StatusCodes.Status404NotFound,
                title: "Not Found",
                extensions: new Dictionary<string, object?> { ["error_code"] = "report_not_found" }
            );
        }
        catch (AuditNotFinishedException exception)
        {
            // Same 409 mapping as in List.
            logger.Warning($"[{ModuleLog}.{nameof(Get)}] audit not finished {{AuditId}}", request.AuditId);

            return TypedResults.Problem(
                exception.Message,
                statusCode: StatusCodes.Status409Conflict,
                title: "Conflict",
                extensions: new Dictionary<string, object?> { ["error_code"] = "audit_not_finished" }
            );
        }
    }
}
