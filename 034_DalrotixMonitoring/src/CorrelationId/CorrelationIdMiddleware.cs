using System.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Dalrotix.Monitoring.CorrelationId;

/// <summary>
///     Establishes the one request/correlation ID for HTTP work: inbound `X-Correlation-Id`
///     (legacy `X-Request-Id` fallback) is validated, echoed on the response before headers are sent,
///     written to the active activity and host-log scope, and exposed to translated Serilog events.
/// </summary>
public sealed class CorrelationIdMiddleware
{
    /// <summary>Header carrying the correlation ID on requests and responses.</summary>
    public const string CorrelationIdHeader = "X-Correlation-Id";
    private readonly RequestDelegate _next;

    public CorrelationIdMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, ICorrelationIdProvider correlationIdProvider)
    {
        var requestCorrelation = RequestCorrelationContext.Resolve(context);
        // The ID is stored on the scoped provider so code in this request reads the same value.
        correlationIdProvider.Set(requestCorrelation.RequestId);

        // OTel activities carry the same canonical request identity.
        Activity.Current?.SetTag(RequestCorrelationContext.PropertyName, requestCorrelation.RequestId);

        // A response that has already started can no longer take headers.
        if (!context.Response.HasStarted)
        {
            // The header is set now and again in OnStarting. This covers both code that reads
            // headers early and headers replaced later.
            context.Response.Headers[CorrelationIdHeader] = requestCorrelation.RequestId;

            // Set the header again when the response starts, in case later layers replaced
            // the response headers in the meantime.
            context.Response.OnStarting(() =>
            {
                context.Response.Headers[CorrelationIdHeader] = requestCorrelation.RequestId;
                return Task.CompletedTask;
            });
        }

        // Push the ID onto Serilog's ambient LogContext once for the whole downstream pipeline.
        using var logScope = requestCorrelation.BeginScope();

        // The log scope stays open until the rest of the pipeline finishes.
        await _next(context).ConfigureAwait(false);
    }
}
