/*
 * Answers 404 when a request's local port differs from the port of a registered McpPortAccessor;
 * if no accessor is registered, every request passes straight to the next delegate.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Dalrotix.WebsiteAuditor.Abstractions.Security;

namespace Dalrotix.MCP.Extensions;

/// <summary>
/// Limits an endpoint to requests that reached the configured MCP listener.
/// </summary>
public sealed class McpPortEndpointFilter : IEndpointFilter
{
    /// <inheritdoc />
    public ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(next);

        McpPortAccessor? portAccessor = context.HttpContext.RequestServices.GetService<McpPortAccessor>();

        // Example: with an accessor port of 5005, a request on local port 5000 gets NotFound,
        // while one on 5005 continues.
        if (portAccessor is not null && context.HttpContext.Connection.LocalPort != portAccessor.Port)
        {
            return ValueTask.FromResult<object?>(Results.NotFound());
        }

        return next(context);
    }
}
