/*
 * Turns an unhandled exception passed to the ASP.NET Core exception handler into a ProblemDetails
 * JSON response. It logs the exception with the request path, picks a status from the exception
 * type, writes the body and reports the exception as handled.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Serilog;
using Dalrotix.Monitoring;

namespace Dalrotix.Core.Api.Middleware;

public sealed class GlobalExceptionHandler : IExceptionHandler
{
    private readonly ILogger _logger;

    public GlobalExceptionHandler(ILogger logger)
    {
        // ForContext tags every entry from this handler with its type as source context.
        _logger = logger.ForContext(GetType());

    }

    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        var path = httpContext.Request.Path.Value;

        // Malformed requests are logged at Warning, everything else at Error.
        // The response body is a generic message either way.
        if (exception is BadHttpRequestException)
        {
            // A malformed request replies with the status the exception carries.
            _logger.Warning(exception, "API error handling request for {Path}", path);
        }
        else
        {
            _logger.Error(exception, "API error handling request for {Path}", path);
        }


        
        // BadHttpRequestException carries its own status, such as 413 for an oversized body; any
        // other exception becomes 500.
        var statusCode = exception is BadHttpRequestException badRequest
            ? badRequest.StatusCode
            : StatusCodes.Status500InternalServerError;
        // For a non-500 status the title is the standard reason phrase, so 400 gives "Bad
        // Request".
        var problemDetails = new ProblemDetails
        {
            Status = statusCode,
            Title = statusCode == StatusCodes.Status500InternalServerError
                ? "Internal Server Error"
                : ReasonPhrases.GetReasonPhrase(statusCode)
        };

        // The status must be set before writing the body starts the response.
        httpContext.Response.StatusCode = problemDetails.Status.Value;

        await httpContext.Response.WriteAsJsonAsync(problemDetails, cancellationToken).ConfigureAwait(false);

        // Returning true stops any later registered handler from being tried.
        return true;
    }
}
