using System.Runtime.CompilerServices;

using Dalrotix.Api.Core.RateLimiting;
using Dalrotix.Api.Abstractions.Security.RateLimiting;

using Microsoft.Extensions.DependencyInjection;

using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

using Serilog;

namespace Dalrotix.MCP.RateLimiting;

/// <summary>
/// The server-wide <c>CallTool</c> filter that admits each tools/call through the rate limiting guard and
/// translates a rejection into an <see cref="McpException"/>. Registered once for the whole server (via
/// <see cref="McpRateLimitingBuilderExtensions"/>), it wraps whichever tool invocation handlers the
/// builder already added. A call the guard admits runs the handler and the lease is disposed once the
/// handler returns.
/// </summary>
public static class McpRateLimitFilter
{
    /// <summary>
    /// Wraps <paramref name="next"/> with the rate limiting pipeline. Public for testability; production
    /// registration goes through <see cref="McpRateLimitingBuilderExtensions.WithRateLimiting"/>.
    /// </summary>
    /// <param name="next">The next <c>CallTool</c> handler in the pipeline.</param>
    /// <returns>A handler that admits or throttles the call.</returns>
    public static McpRequestHandler<CallToolRequestParams, CallToolResult> Wrap(
        McpRequestHandler<CallToolRequestParams, CallToolResult> next)
    {
        // Fails fast when the wrapper is built, so a bad registration shows up at server start and
        // not on the first call.
        ArgumentNullException.ThrowIfNull(next);

        return async (request, cancellationToken) =>
        {
            IServiceProvider? services = request.Services;

            // Both the provider and the guard are optional. If either is missing, the call is
            // passed through unthrottled and no identity services are resolved.
            IRateLimitGuard? guard = services?.GetService<IRateLimitGuard>();
            if (services is null || guard is null)
            {
                // No limiting configured for this server instance: pass straight through.
                return await next(request, cancellationToken).ConfigureAwait(false);
            }

            ILogger? logger = services.GetService<ILogger>();
            // Once a guard is registered, these two services must be registered too.
            // GetRequiredService throws when either is absent.
            IRateLimitIdentityResolver identityResolver = services.GetRequiredService<IRateLimitIdentityResolver>();
            IRateLimitInstanceIdentity instance = services.GetRequiredService<IRateLimitInstanceIdentity>();

            RateLimitPrincipal principal = await identityResolver.ResolveAsync(cancellationToken)
                .ConfigureAwait(false);

            // A request with no params still gets limited. It uses the empty string as its target,
            // so all such calls share one bucket key.
            string target = request.Params?.Name ?? string.Empty;
            var context = new RateLimitContext(
                instance.InstanceId, RateLimitTransport.Mcp, target, principal);

            RateLimitLease lease = await guard.AcquireAsync(context, cancellationToken)
                .ConfigureAwait(false);
            // The lease is disposed on every exit path, including the rejection throw below. That
            // way a concurrency slot is released whether or not the handler runs or succeeds.
            await using ConfiguredAsyncDisposable leaseDisposal = lease.ConfigureAwait(false);

            if (!lease.IsAcquired)
            {
                // No client tool logic has run.
                logger?.Warning(
                    "Rejected tool call {ToolName}: {LimiterReason}",
                    target,
                    lease.Reason);

                // The rejection surfaces as an McpException, so the diagnostics filter, when
                // wrapped outside this one, turns it into a tool_error result and does not log it
                // as an internal fault.
                throw new McpException(McpRateLimitMessage.For(lease));
            }

            return await next(request, cancellationToken).ConfigureAwait(false);
        };
    }
}
