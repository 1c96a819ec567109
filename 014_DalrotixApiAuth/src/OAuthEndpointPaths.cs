using System;
using Microsoft.AspNetCore.Http;

namespace Dalrotix.Api.Auth
{
    /// <summary>
    /// Identifies the browser-facing OAuth endpoints that are reached without
    /// prior authentication: the authorize endpoint and consent status polling.
    /// </summary>
    public static class OAuthEndpointPaths
    {
        public static bool IsUnauthenticatedBrowserEndpoint(PathString path)
        {
            if (path.Equals("/oauth/authorize", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string? value = path.Value;
            if (value is null)
            {
                return false;
            }

            // Matches /oauth/consent/{id}/status case-insensitively with any single id segment;
            // empty segments are dropped, so doubled slashes still match.
            string[] segments = value.Split('/', StringSplitOptions.RemoveEmptyEntries);
            return segments.Length == 4
                && string.Equals(segments[0], "oauth", StringComparison.OrdinalIgnoreCase)
                && string.Equals(segments[1], "consent", StringComparison.OrdinalIgnoreCase)
                && string.Equals(segments[3], "status", StringComparison.OrdinalIgnoreCase);
        }
    }
}
