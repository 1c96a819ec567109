using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Dalrotix.MCP.Listing;

/// <summary>
/// The server-wide <c>ListTools</c> filter applying a deterministic discovery policy so a connected
/// client's discovery surface is stable across calls within the active cache window. The policy stamps
/// <see cref="ListToolsResult.TimeToLive"/> and <see cref="ListToolsResult.CacheScope"/> with the
/// supplied window and sorts the inner result alphabetically by tool name.
/// </summary>
public static class McpToolsListFilter
{
    /// <summary>
    /// The shared-cache window assigned to <see cref="ListToolsResult.TimeToLive"/> by the hosted surface:
    /// one hour.
    /// </summary>
    public static readonly TimeSpan CloudCacheTimeToLive = TimeSpan.FromHours(1);

    /// <summary>
    /// The shared-cache window assigned by the desktop launcher: twenty-four hours.
    /// </summary>
    public static readonly TimeSpan DesktopCacheTimeToLive = TimeSpan.FromHours(24);

    /// <summary>
    /// Wraps <paramref name="next"/> with the discovery policy. Public for testability; production
    /// registration goes through <see cref="McpToolsListBuilderExtensions.WithToolsListPolicy"/>.
    /// </summary>
    /// <param name="next">The next <c>ListTools</c> handler in the pipeline.</param>
    /// <param name="cacheTimeToLive">The shared-cache window assigned to the result.</param>
    /// <returns>A handler that applies the discovery policy after the inner handler returns.</returns>
    public static McpRequestHandler<ListToolsRequestParams, ListToolsResult> Wrap(
        McpRequestHandler<ListToolsRequestParams, ListToolsResult> next,
        TimeSpan cacheTimeToLive)
    {
        ArgumentNullException.ThrowIfNull(next);

        return async (request, cancellationToken) =>
        {
            // The inner handler runs first, so the sort and cache stamps apply to its final tool
            // set and override anything it set.
            ListToolsResult result = await next(request, cancellationToken).ConfigureAwait(false);

            // Sort by name with an ordinal comparer so the order does not depend on culture settings.
            var ordered = result.Tools
                .OrderBy(tool => tool.Name, StringComparer.Ordinal)
                .ToList();

            // The result object is mutated in place and returned, not copied.
            result.Tools = ordered;
            result.TimeToLive = cacheTimeToLive;
            // Public scope marks the list as identical for every client. That holds only when the
            // tool set does not vary by caller.
            result.CacheScope = CacheScope.Public;

            return result;
        };
    }
}
