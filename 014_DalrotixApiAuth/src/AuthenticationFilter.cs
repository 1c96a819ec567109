using System;

using Microsoft.AspNetCore.Http;

using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth;

/// <summary>An endpoint filter for API requests. The
/// authentication middleware attaches an <see cref="AuthContext"/> carrying the
/// recovered principal and current licence to `HttpContext.Items`. This
/// filter checks for the context and short-circuits with a 401 problem response when
/// it is missing; on success it passes through.
///
/// This filter also rejects requests where the licence does not permit API access
/// (`License.ApiEnabled == false`): credential validity alone
/// is not sufficient, since a holder whose trial has expired or whose licence has
/// lapsed should not be able to invoke the API even with a still-valid credential.</summary>
public sealed class AuthenticationFilter(AuthProblemWriter problemWriter) : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(next);

        var httpContext = context.HttpContext;
        // This key must match the one the authentication middleware writes; a mismatch would
        // reject every request with 401.
        if (httpContext.Items["Dalrotix.Auth.AuthContext"] is not AuthContext authContext)
        {
            await problemWriter.WriteAsync(httpContext, StatusCodes.Status401Unauthorized,
                "Unauthorized", "Not authenticated.", "invalid_credentials").ConfigureAwait(false);
            // The problem response is already written; returning Empty keeps the endpoint from
            // writing a second body.
            return Microsoft.AspNetCore.Http.Results.Empty;
        }

        // Checked only after authentication, so a lapsed licence with a valid credential gets 403,
        // not 401.
        if (!authContext.License.ApiEnabled)
        {
            await problemWriter.WriteAsync(httpContext, StatusCodes.Status403Forbidden,
                "Forbidden", "The API is not enabled for this licence.", "insufficient_scope").ConfigureAwait(false);
            return Microsoft.AspNetCore.Http.Results.Empty;
        }

        return await next(context).ConfigureAwait(false);
    }
}
