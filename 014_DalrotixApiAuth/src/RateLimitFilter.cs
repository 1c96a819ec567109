/*
 * Charges each endpoint invocation against a rate-limit lease before the endpoint runs. The lease
 * is keyed on this instance's id, the API transport and the method-plus-route string. A refused
 * lease produces a 429 problem response and stops the pipeline, with a Retry-After header when the
 * guard supplies a delay. Otherwise the next filter runs, and the lease is disposed when the
 * invocation finishes.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Dalrotix.Api.Core.RateLimiting;
using Dalrotix.Api.Abstractions.Security.RateLimiting;

namespace Dalrotix.Api.Auth
{
    /// <summary>
    /// Endpoint filter for the shared production-default route-group guard. Every
    /// server-owned operation relationship is charged as one REST attempt, including
    /// attempts later rejected by authorization or feature checks.
    /// </summary>
    public sealed class RateLimitFilter : IEndpointFilter
    {
        private readonly IRateLimitGuard _guard;
        private readonly IRateLimitInstanceIdentity _instanceIdentity;
        private readonly AuthProblemWriter _problemWriter;

        public RateLimitFilter(
            IRateLimitGuard guard,
            IRateLimitInstanceIdentity instanceIdentity,
            AuthProblemWriter problemWriter)
        {
            _guard = guard ?? throw new ArgumentNullException(nameof(guard));
            _instanceIdentity = instanceIdentity
                ?? throw new ArgumentNullException(nameof(instanceIdentity));
            _problemWriter = problemWriter ?? throw new ArgumentNullException(nameof(problemWriter));
        }

        public async ValueTask<object?> InvokeAsync(
            EndpointFilterInvocationContext context,
            EndpointFilterDelegate next)
        {
            ArgumentNullException.ThrowIfNull(context);
            ArgumentNullException.ThrowIfNull(next);

            HttpContext http = context.HttpContext;
            // The rate-limit key is the method plus the route template, e.g. "GET /api/audits/{id}", so
            // all path values of one route share a key.
            string routeTemplate = (http.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText
                ?? http.Request.Path.ToString();
            string route = $"{http.Request.Method} {routeTemplate}";
            var rateLimitContext = new RateLimitContext(
                _instanceIdentity.InstanceId,
                RateLimitTransport.Api,
                route);
            // The request's abort token is passed so that a disconnected client's request need not
            // keep waiting on the guard.
            RateLimitLease lease = await _guard
                .AcquireAsync(rateLimitContext, http.RequestAborted)
                .ConfigureAwait(false);
            // The await using scope ends only when InvokeAsync returns, so a granted lease stays
            // held across the whole downstream call to next.
            await using var leaseScope = ((IAsyncDisposable)lease).ConfigureAwait(false);

            if (!lease.IsAcquired)
            {
                if (lease.RetryAfter is { } retryAfter)
                {
                    // Retry-After is sent in whole seconds: fractions are truncated and negative
                    // delays are clamped to zero, so 2.9 seconds becomes "2" and -1 second becomes
                    // "0".
                    http.Response.Headers.RetryAfter = ((long)Math.Max(0, retryAfter.TotalSeconds)).ToString(
                        CultureInfo.InvariantCulture);
                }

                await _problemWriter.WriteAsync(
                    http,
                    StatusCodes.Status429TooManyRequests,
                    "Too Many Requests",
                    "Rate limit exceeded.",
                    "rate_limit_exceeded").ConfigureAwait(false);
                // The endpoint is never invoked here, and the problem response written above is
                // the whole reply.
                return null;
            }

            // The downstream result, or an exception from it, passes through unchanged.
            return await next(context).ConfigureAwait(false);
        }
    }
}
