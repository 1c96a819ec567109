using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.FeatureFlags.Client;

namespace Dalrotix.Api.Endpoints.FeatureFlags;

/// <summary>
/// Endpoint-filter helpers for gating routes and route groups behind a feature flag.
/// </summary>
public static class FeatureFlagEndpointFilterExtensions
{
    /// <summary>
    /// Gates the route behind the named feature flag. When the flag is evaluated true
    /// the request falls through to the decorated endpoint unchanged; otherwise the
    /// route answers 404. When no <see cref="IFeatureFlags"/> evaluator is registered
    /// or evaluation fails, the route is excluded — a fail-closed default. When applied
    /// to a route group, every route in the group inherits the gate.
    /// </summary>
    /// <typeparam name="TBuilder">The IEndpointConventionBuilder type being extended.</typeparam>
    /// <param name="builder">The endpoint convention builder.</param>
    /// <param name="flagKey">The feature-flag key that must evaluate true for the route to serve.</param>
    /// <returns>The endpoint convention builder, with the gate filter registered.</returns>
    public static TBuilder RequireFeatureFlag<TBuilder>(this TBuilder builder, string flagKey)
        where TBuilder : IEndpointConventionBuilder
    {
        // Both checks run when the route is mapped, so a bad flag key fails at startup and not on
        // the first request.
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentException.ThrowIfNullOrWhiteSpace(flagKey);

        // Runs as an endpoint filter, after routing has matched, so a disabled route gives the
        // same 404 as a route that does not exist.
        return builder.AddEndpointFilter(async (context, next) =>
        {
            var httpContext = context.HttpContext;

            // Fail-closed: a missing evaluator or a thrown evaluation (other than the
            // caller's own cancellation) excludes the route rather than leaking it.
            var endpointCalled = false;
            try
            {
                var featureFlags = httpContext.RequestServices.GetService<IFeatureFlags>();
                // A missing evaluator and a false flag take the same path, so both end in the 404
                // below.
                if (featureFlags is not null &&
                    await featureFlags.IsEnabledAsync(flagKey, httpContext.RequestAborted).ConfigureAwait(false))
                {
                    // Exceptions thrown by the endpoint itself pass the catch-all below and
                    // propagate.
                    endpointCalled = true;
                    return await next(context).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
            {
                // Propagate cancellation only when the caller's own token was cancelled.
                throw;
            }
            catch when (!endpointCalled)
            {
                // Evaluation failed — fall through to the 404 exclusion below.
            }

            // Reached on a false flag, on a missing evaluator, on any swallowed evaluation exception,
            // and on an evaluation cancellation that did not come from the caller's own token.
            return Results.NotFound();
        });
    }
}
