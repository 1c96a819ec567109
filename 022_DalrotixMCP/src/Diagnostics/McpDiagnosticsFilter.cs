using System.Diagnostics;
using System.Text.Json;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

using Serilog;
using Serilog.Context;

using Dalrotix.Monitoring.CorrelationId;

namespace Dalrotix.MCP.Diagnostics;

/// <summary>
/// Wraps MCP tool execution with the required shared diagnostics.
/// </summary>
public static class McpDiagnosticsFilter
{
    /// <summary>
    /// Web defaults camel-case the anonymous error object, producing errorCode, message and
    /// correlationId keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Wraps an MCP <c>CallTool</c> handler with an activity, a correlated structured log context, and
    /// correlation ID resolution shared by the desktop and hosted servers.
    /// </summary>
    /// <param name="next">The inner tool handler.</param>
    /// <returns>A handler that observes execution and returns errors under the frozen contract.</returns>
    public static McpRequestHandler<CallToolRequestParams, CallToolResult> Wrap(
        McpRequestHandler<CallToolRequestParams, CallToolResult> next)
    {
        ArgumentNullException.ThrowIfNull(next);

        return async (request, cancellationToken) =>
        {
            IServiceProvider? services = request.Services;
            ILogger? logger = services?.GetService<ILogger>()?.ForContext(typeof(McpDiagnosticsFilter));
            string toolName = request.Params?.Name ?? string.Empty;
            // The ID is resolved before the span and log scopes start, so all three carry the same
            // value.
            string correlationId = ResolveCorrelationId(services);

            using Activity? activity = McpTelemetry.Start(services, correlationId);
            using IDisposable? correlationProperty = LogContext.PushProperty("CorrelationId", correlationId);
            using IDisposable? toolProperty = LogContext.PushProperty("McpTool", toolName);
            using IDisposable? requestProperty = LogContext.PushProperty("dalrotix.request.id", correlationId);
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                // Cancellation, protocol errors and everything else are each caught separately
                // below, and the order of the catch clauses matters. McpProtocolException derives
                // from McpException, so its clause must come first, or it would become a tool
                // result.
                CallToolResult result = await next(request, cancellationToken).ConfigureAwait(false);
                McpTelemetry.Complete(activity, result.IsError == true ? "failure" : "success");
                return result;
            }
            catch (McpProtocolException)
            {
                // Malformed or unknown-tool requests are protocol concerns: pass them through unchanged so
                // the SDK produces its own JSON-RPC error rather than a fabricated tool result.
                McpTelemetry.Complete(activity, "failure");
                throw;
            }
            catch (McpException exception)
            {
                // Already user-shaped: pass the message through untouched.
                McpTelemetry.Complete(activity, "failure");
                logger?.Warning(
                    "Tool {McpTool} raised McpException in {ElapsedMs}ms",
                    toolName,
                    stopwatch.ElapsedMilliseconds);

                return Error(McpErrorCatalogue.ToolErrorCode, exception.Message, correlationId);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                McpTelemetry.Complete(activity, "cancelled");
                throw;
            }
            catch (Exception exception)
            {
                McpTelemetry.Complete(activity, "failure");
                (string errorCode, string message, bool userShaped) = McpErrorCatalogue.Resolve(
                    exception,
                    toolName,
                    correlationId);

                // User-shaped errors carry a domain code and a message that is safe to return.
                // Everything else gets the generic text and is logged at Error level, with the
                // exception type but not its message.
                if (userShaped)
                {
                    // A classified domain miss is the user's problem, not an event; Warning keeps the error
                    // log for genuine failures.
                    logger?.Warning(
                        "Tool {McpTool} returned {ErrorCode} corr {CorrelationId} in {ElapsedMs}ms",
                        toolName,
                        errorCode,
                        correlationId,
                        stopwatch.ElapsedMilliseconds);
                }
                else
                {
                    logger?.Error(
                        "Tool {McpTool} failed with {ExceptionType} corr {CorrelationId} in {ElapsedMs}ms",
                        toolName,
                        exception.GetType().Name,
                        correlationId,
                        stopwatch.ElapsedMilliseconds);
                }

                return Error(errorCode, message, correlationId);
            }
        };
    }

    /// <summary>
    /// Resolves one stable correlation ID for a tool call. The hosted HTTP bridge uses the request's
    /// correlation identity while stdio MCP has no HTTP context, so it receives a freshly generated one.
    /// </summary>
    private static string ResolveCorrelationId(IServiceProvider? services)
    {
        HttpContext? httpContext = services?.GetService<IHttpContextAccessor>()?.HttpContext;
        // On stdio there is no HttpContext, so each call gets a fresh 32-character hex GUID ("N"
        // format) that matches nothing upstream.
        return httpContext is null
            ? Guid.NewGuid().ToString("N")
            : RequestCorrelationContext.Resolve(httpContext).RequestId;
    }

    private static CallToolResult Error(string errorCode, string message, string correlationId)
    {
        var structured = JsonSerializer.SerializeToElement(
            new { errorCode, message, correlationId },
            JsonOptions);

        // The text block and structured content carry the same message, so clients that read
        // either form see it.
        return new CallToolResult
        {
            IsError = true,
            Content = [new TextContentBlock { Text = message }],
            StructuredContent = structured,
        };
    }
}
