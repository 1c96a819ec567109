/*
 * Middleware that stops browser-driven cross-site requests before any token handling. Exempt OAuth
 * browser endpoints pass straight through. A request is then refused with 403 if Sec-Fetch-Site
 * says cross-site, or if it has an Origin header that does not parse to a loopback or localhost
 * host. Requests without an Origin header, as from CLI or desktop clients, continue down the
 * pipeline.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Net.Sockets;

namespace Dalrotix.Api.Auth
{
    /// <summary>
    /// Blocks cross-site browser-origin requests before token validation while allowing
    /// loopback and Origin-less Desktop/CLI requests through the normal auth seam.
    /// </summary>
    public sealed class DesktopLocalOnlyGuard
    {
        private readonly RequestDelegate _next;
        private readonly AuthProblemWriter _problemWriter;

        public DesktopLocalOnlyGuard(RequestDelegate next, AuthProblemWriter problemWriter)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _problemWriter = problemWriter ?? throw new ArgumentNullException(nameof(problemWriter));
        }

        public Task InvokeAsync(HttpContext context)
        {
            ArgumentNullException.ThrowIfNull(context);

            // The authorize and consent-status pages are exempt, so the browser flow that starts
            // OAuth is not blocked.
            if (IsExemptPath(context.Request.Path))
            {
                return _next(context);
            }

            string? fetchSite = context.Request.Headers["Sec-Fetch-Site"].ToString();
            // Values such as same-origin or same-site do not deny here; they still face the Origin
            // check below.
            if (string.Equals(fetchSite, "cross-site", StringComparison.OrdinalIgnoreCase))
            {
                return Deny(context);
            }

            string? origin = context.Request.Headers.Origin.ToString();
            if (!string.IsNullOrEmpty(origin) && !IsLoopbackOrigin(origin))
            {
                return Deny(context);
            }

            return _next(context);
        }

        private Task Deny(HttpContext context)
        {
            return _problemWriter.WriteAsync(
                context,
                StatusCodes.Status403Forbidden,
                "Forbidden",
                "Cross-site requests to the local MCP/OAuth surface are not allowed.",
                "forbidden_remote_origin");
        }

        private static bool IsLoopbackOrigin(string origin)
        {
            return Uri.TryCreate(origin, UriKind.Absolute, out Uri? uri)
                && (uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsExemptPath(PathString path)
        {
            return OAuthEndpointPaths.IsUnauthenticatedBrowserEndpoint(path);
        }
    }
}
