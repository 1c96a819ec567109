/*
 * Middleware that hands each request to a CorrelationIdMiddleware built around the next delegate.
 * This assigns and propagates the correlation id before later components run.
 */
using Microsoft.Extensions.Options;
using Dalrotix.Monitoring.CorrelationId;
using System;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using System.Security.Claims;
using System.Collections.Concurrent;

namespace Dalrotix.Api.Auth
{
    public sealed class RequestTelemetryMiddleware
    {
        private readonly CorrelationIdMiddleware _correlation;

        public RequestTelemetryMiddleware(
            RequestDelegate next,
            IOptions<DalrotixApiAuthOptions> options)
        {
            ArgumentNullException.ThrowIfNull(next);
            ArgumentNullException.ThrowIfNull(options);
            _correlation = new CorrelationIdMiddleware(next);
        }

        public Task InvokeAsync(HttpContext context)
        {
            ArgumentNullException.ThrowIfNull(context);
            // A new CorrelationIdProvider is created for each request and is not shared between
            // calls.
            return _correlation.InvokeAsync(context, new CorrelationIdProvider());
        }
    }
}
