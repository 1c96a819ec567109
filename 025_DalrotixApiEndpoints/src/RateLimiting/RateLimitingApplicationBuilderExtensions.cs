using Microsoft.AspNetCore.Builder;

namespace Dalrotix.Api.Endpoints.RateLimiting;

/// <summary>
/// Application-building extensions for the API calling-layer rate limiting middleware.
/// </summary>
public static class RateLimitingApplicationBuilderExtensions
{
    /// <summary>
    /// Adds the API calling-layer rate limiting middleware to the request pipeline,
    /// enforcing the active register of caps against every API request.
    /// </summary>
    /// <remarks>
    /// Call this on the HTTP pipeline only — after routing and authentication, so the
    /// principal and the route target are resolvable.
    /// </remarks>
    /// <param name="app">The application builder.</param>
    /// <returns>The application builder.</returns>
    public static IApplicationBuilder UseDalrotixApiRateLimiting(this IApplicationBuilder app)
    {
        // Fails at startup on a null builder instead of at the first request.
        ArgumentNullException.ThrowIfNull(app);

        // Registration order is what matters here: placed before routing, GetEndpoint is null and
        // every bucket falls back to the raw path.
        return app.UseMiddleware<RateLimitingMiddleware>();
    }
}
