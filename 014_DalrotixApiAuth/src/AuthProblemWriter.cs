/*
 * Writes an authorization or rate-limit failure as a problem+json response. It sets the
 * correlation header, status, content type and an optional WWW-Authenticate challenge, then logs
 * only the status and error code. Last, it streams a five-field JSON body that repeats the
 * correlation id as request_id.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dalrotix.Monitoring.CorrelationId;

namespace Dalrotix.Api.Auth
{
    /// <summary>
    /// Serializes bounded API authorization outcomes without leaking credentials,
    /// token material, claim values, hashes, certificate details, or full URLs.
    /// </summary>
    public sealed class AuthProblemWriter
    {
        /// <summary>
        /// Dictionary keys are written as given, because the Web defaults set no dictionary key
        /// policy, so the snake_case names reach the client unchanged.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        public Task WriteAsync(
            HttpContext context,
            int statusCode,
            string title,
            string detail,
            string errorCode,
            string? wwwAuthenticate = null)
        {
            ArgumentNullException.ThrowIfNull(context);

            // The same id goes into the header and the body, so a client can quote either one when
            // matching server logs.
            string requestId = RequestCorrelationContext.Resolve(context).RequestId;
            context.Response.Headers["X-Correlation-Id"] = requestId;
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/problem+json";
            if (!string.IsNullOrEmpty(wwwAuthenticate))
            {
                context.Response.Headers.WWWAuthenticate = wwwAuthenticate;
            }

            // Logging is best-effort: if there are no request services or no logger is registered,
            // nothing is logged and the response is still written.
            context.RequestServices
                ?.GetService<ILogger<AuthProblemWriter>>()
                ?.LogWarning("API authorization response {StatusCode} {AuthErrorCode}", statusCode, errorCode);

            var body = new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["title"] = title,
                ["status"] = statusCode,
                ["detail"] = detail,
                ["error_code"] = errorCode,
                ["request_id"] = requestId
            };
            // Every header above must be set before this call, because headers can no longer
            // change once serialization starts writing the body.
            return JsonSerializer.SerializeAsync(context.Response.Body, body, JsonOptions, context.RequestAborted);
        }
    }
}
