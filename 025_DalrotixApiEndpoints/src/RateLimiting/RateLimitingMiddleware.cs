using System.Collections.Generic;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Core.RateLimiting;
using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Endpoints.RateLimiting;

/// <summary>
/// Pipeline middleware that enforces the active register of calling-layer rate-limit caps
/// against every API request.
/// </summary>
/// <remarks>
/// <para>
/// It runs on the HTTP pipeline only and sits after routing and authentication so the
/// principal resolves for every caller while the route target is known for per-operation
/// buckets.
/// </para>
/// <para>
/// When no <see cref="IRateLimitGuard"/> is registered the request proceeds ungated. The
/// health probe is exempt and requests outside the API surface are never gated.
/// </para>
/// <para>
/// A denied request is answered with a 429 ProblemDetails; the lease is disposed once the
/// request completes.
/// </para>
/// </remarks>
public sealed class RateLimitingMiddleware
{
    /// <summary>Error code carried on a 429 for a calling-layer rate ceiling.</summary>
    private const string RateLimitedErrorCode = "rate_limited";

    /// <summary>Error code carried on a 429 for a period-bound quota throttle.</summary>
    private const string QuotaExceededErrorCode = "quota_exceeded";

    /// <summary>The API route prefix the gating applies to.</summary>
    private const string ApiPathPrefix = "/api/v1";

    /// <summary>The health probe path, exempt from gating.</summary>
    private const string HealthPath = "/api/v1/health";

    /// <summary>
    /// The next delegate is called only when no guard is registered, the request is exempt, or the
    /// lease was acquired.
    /// </summary>
    private readonly RequestDelegate _next;

    /// <summary>
    /// Initializes a new instance of the <see cref="RateLimitingMiddleware"/> class.
    /// </summary>
    /// <param name="next">The next middleware in the pipeline.</param>
    public RateLimitingMiddleware(RequestDelegate next)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
    }

    /// <summary>
    /// Invokes the middleware for the given HTTP context.
    /// </summary>
    /// <param name="httpContext">The current HTTP context.</param>
    public async Task InvokeAsync(HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);

        // GetService rather than GetRequiredService, so an app that registers no guard serves
        // every request ungated.
        var guard = httpContext.RequestServices.GetService<IRateLimitGuard>();

        // No calling-layer capacity registered, not an API request, or the health probe: proceed ungated.
        if (guard is null || !IsApiRequest(httpContext) || IsHealthProbe(httpContext))
        {
            await _next(httpContext);
            return;
        }

        // Unlike the guard, these two are required once a guard exists; a missing registration
        // throws here.
        var identityResolver = httpContext.RequestServices.GetRequiredService<IRateLimitIdentityResolver>();
        var instanceIdentity = httpContext.RequestServices.GetRequiredService<IRateLimitInstanceIdentity>();

        // Resolved only after the exemption check, so the health probe and non-API paths skip
        // identity work.
        var principal = await identityResolver.ResolveAsync(httpContext.RequestAborted);

        var context = new RateLimitContext(
            instanceIdentity.InstanceId,
            RateLimitTransport.Api,
            BuildTarget(httpContext),
            principal);

        RateLimitLease lease = await guard.AcquireAsync(context, httpContext.RequestAborted);

        // The lease is disposed whether the request was denied, completed or threw, so a held slot
        // is always given back.
        await using (lease)
        {
            if (!lease.IsAcquired)
            {
                await WriteRateLimitedAsync(httpContext, lease);
                return;
            }

            // Awaited inside the using, so the lease is held for the whole downstream request, not
            // just its start.
            await _next(httpContext);
        }
    }

    /// <summary>
    /// Returns whether the request targets the API surface, i.e. lies under <c>/api/v1</c>.
    /// </summary>
    /// <param name="httpContext">The current HTTP context.</param>
    /// <returns><see langword="true"/> when the gating applies; otherwise <see langword="false"/>.</returns>
    private static bool IsApiRequest(HttpContext httpContext)
    {
        // StartsWithSegments matches whole segments only: "/api/v1x" is not under "/api/v1", but
        // "/API/V1/audits" is.
        return httpContext.Request.Path.StartsWithSegments(ApiPathPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns whether the request targets the health probe, exempt from gating.
    /// </summary>
    /// <param name="httpContext">The current HTTP context.</param>
    /// <returns><see langword="true"/> when the request is the health probe; otherwise <see langword="false"/>.</returns>
    private static bool IsHealthProbe(HttpContext httpContext)
    {
        // Also exempts any subpath, such as "/api/v1/health/ready".
        return httpContext.Request.Path.StartsWithSegments(HealthPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the per-operation target for the request — the HTTP method plus the route's
    /// unresolved route template, so a per-operation window matches the parameterised
    /// operation regardless of identifier values. The raw request path is the fallback when
    /// no route endpoint resolved.
    /// </summary>
    /// <param name="httpContext">The current HTTP context.</param>
    /// <returns>The per-operation target key.</returns>
    private static string BuildTarget(HttpContext httpContext)
    {
        // With the template, GET /audits/abc and GET /audits/xyz share one key, "GET /{id}"-style,
        // instead of one bucket per id.
        var routePattern = (httpContext.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText
            ?? httpContext.Request.Path.Value;

        // For example "POST /{id}/pause"; an empty path still yields a method-only key rather than
        // a null.
        return $"{httpContext.Request.Method} {routePattern ?? string.Empty}";
    }

    /// <summary>
    /// Writes the denied lease as a ProblemDetails at status 429: a <c>Retry-After</c> header
    /// when present, and an error code of <c>quota_exceeded</c> for a quota rejection or
    /// <c>rate_limited</c> otherwise.
    /// </summary>
    /// <param name="httpContext">The current HTTP context.</param>
    /// <param name="lease">The denied lease carrying the retry hint and the rejection reason.</param>
    private static Task WriteRateLimitedAsync(HttpContext httpContext, RateLimitLease lease)
    {
        if (lease.RetryAfter is { } retryAfter)
        {
            // Rounded up and floored at 1: 0.2 s becomes 1 and 2.1 s becomes 3, so a client never
            // retries early or is told 0.
            var seconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
            httpContext.Response.Headers.RetryAfter = seconds.ToString(CultureInfo.InvariantCulture);
        }

        // A quota rejection names the usage quota; any other rejection names the rate
        // ceiling, so a caller can tell which rule refused.
        var quotaReject = lease.Reason == RateLimitReason.QuotaExceeded;

        var problem = TypedResults.Problem(
            detail: quotaReject
                ? "The usage quota for this period has been exhausted."
                : "The request was rate limited.",
            statusCode: StatusCodes.Status429TooManyRequests,
            title: "Too Many Requests",
            extensions: new Dictionary<string, object?>
            {
                ["error_code"] = quotaReject ? QuotaExceededErrorCode : RateLimitedErrorCode,
            });

        // Executing the result writes the status, the JSON body and its content type in one step.
        return problem.ExecuteAsync(httpContext);
    }
}
