using System;

using Microsoft.AspNetCore.Http;

using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth;

/// <summary>Endpoint filter that reads the `AuthContext` attached by
/// the authentication middleware and the `RequiresScopeAttribute` the endpoint
/// declares; it denies the request with a 403 problem response when the
/// authenticated principal's scope set lacks the required scope, and with a 429
/// problem response (plus a Retry-After header when a reset time is known) when
/// the account's monthly quota for the attribute's category is spent. Anonymous
/// callers and endpoints that declare no scope pass through unimpeded.</summary>
public sealed class AuthorizationFilter : IEndpointFilter
{
    private readonly IScopeAuthorizer _scopeAuthorizer;
    private readonly ITierQuotaService _tierQuotaService;
    private readonly AuthProblemWriter _problemWriter;

    public AuthorizationFilter(IScopeAuthorizer scopeAuthorizer, ITierQuotaService tierQuotaService, AuthProblemWriter problemWriter)
    {
        _scopeAuthorizer = scopeAuthorizer ?? throw new ArgumentNullException(nameof(scopeAuthorizer));
        _tierQuotaService = tierQuotaService ?? throw new ArgumentNullException(nameof(tierQuotaService));
        _problemWriter = problemWriter ?? throw new ArgumentNullException(nameof(problemWriter));
    }

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(next);

        var http = context.HttpContext;

        // Endpoints without RequiresScopeAttribute skip both the scope check and the quota check.
        var scopeAttribute = http.GetEndpoint()?.Metadata.GetMetadata<RequiresScopeAttribute>();

        // A request with no AuthContext also passes through here; rejecting it is
        // AuthenticationFilter's job.
        if (scopeAttribute is not null
            && http.Items["Dalrotix.Auth.AuthContext"] is AuthContext authContext)
        {
            // The scope is checked first, so quota is consulted only for callers holding the
            // scope.
            if (!_scopeAuthorizer.HasScope(authContext, scopeAttribute.Scope))
            {
                await _problemWriter.WriteAsync(http, StatusCodes.Status403Forbidden,
                    "Forbidden", $"Requires scope '{scopeAttribute.Scope}'.", "insufficient_scope").ConfigureAwait(false);
                // The 403 body is already written; Empty keeps the endpoint from running.
                return Results.Empty;
            }

            var decision = await _tierQuotaService.CheckAsync(authContext, scopeAttribute.Category, http.RequestAborted).ConfigureAwait(false);
            if (!decision.Allowed)
            {
                if (decision.RetryAfterUtc is { } retryAfterUtc)
                {
                    // Whole seconds until reset, clamped at zero: a reset 90.7 s away sends "90",
                    // and a reset already past sends "0".
                    http.Response.Headers.RetryAfter = ((long)Math.Max(0, (retryAfterUtc - DateTimeOffset.UtcNow).TotalSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                await _problemWriter.WriteAsync(http, StatusCodes.Status429TooManyRequests,
                    "Too Many Requests", "Monthly tier quota exceeded.", "tier_quota_exceeded").ConfigureAwait(false);
                return Results.Empty;
            }
        }

        return await next(context).ConfigureAwait(false);
    }
}
