/*
 * Passes each endpoint invocation to the next delegate and returns its result unchanged.
 */
using Microsoft.AspNetCore.Http;

using Serilog;

namespace Dalrotix.Common.Api.Filters;

public class LoggingFilter(ILogger logger) : IEndpointFilter
{
    private readonly ILogger _logger = logger;

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        return await next(context);
    }
}
