/*
 * Guards admin routes by refusing any request that carries the relay header, or whose Host or
 * connection is not loopback. A refused request gets a 403 problem response, and the method
 * returns true so the caller stops.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrotix.Api.Auth
{
    /// <summary>
    /// Shared denial for every embedded-admin route (management + token introspection): rejects
    /// relay-proxied requests and any non-loopback host or connection, so a relay is never a route to the
    /// local credential and audit surface. Returns true when the request was rejected.
    /// </summary>
    public static class RelayDenial
    {
        private const string RelayHeader = "X-Dalrotix-Relay";

        /// <summary>
        /// Request.Host.Host carries no port, so "localhost:5000" is compared as "localhost".
        /// </summary>
        private static readonly string[] LoopbackHosts = { "localhost", "127.0.0.1", "[::1]", "::1" };

        public static async Task<bool> TryRejectAsync(HttpContext context)
        {
            ArgumentNullException.ThrowIfNull(context);

            // Only the presence of the header counts; any value, even an empty one, marks the
            // request as relayed.
            bool relayed = context.Request.Headers.ContainsKey(RelayHeader);
            string host = context.Request.Host.Host;
            bool loopback = Array.Exists(
                LoopbackHosts,
                h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase))
                && IsLoopbackConnection(context.Connection.RemoteIpAddress);
            if (!relayed && loopback)
            {
                return false;
            }

            // The relay reason takes priority: a relayed request from a loopback host still gets
            // the relay message.
            string detail = relayed
                ? "Relay-proxied requests are not allowed on the local admin surface."
                : "This endpoint is reachable only through the loopback host.";
            await context.RequestServices
                .GetRequiredService<AuthProblemWriter>()
                .WriteAsync(
                    context,
                    StatusCodes.Status403Forbidden,
                    "Forbidden",
                    detail,
                    "forbidden_remote_origin")
                .ConfigureAwait(false);
            return true;
        }

        private static bool IsLoopbackConnection(IPAddress? remoteAddress)
        {
            if (remoteAddress is null)
            {
                // A connection with no remote address is counted as loopback.
                return true;
            }

            if (remoteAddress.IsIPv4MappedToIPv6)
            {
                remoteAddress = remoteAddress.MapToIPv4();
            }

            return IPAddress.IsLoopback(remoteAddress);
        }
    }
}
