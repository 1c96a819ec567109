/*
 * Guards MCP tool calls: a tool whose metadata carries a RequiresScopeAttribute runs only after
 * the caller passes an authentication check, a bearer-credential check, a licence check and a
 * scope check, in that order. Tools without the attribute go straight to the next handler. The
 * auth context is read from HttpContext.Items under a fixed key, so earlier request middleware
 * must store it there before the tool call is dispatched. Each denial is logged and returned as an
 * error CallToolResult rather than thrown.
 */
using Dalrotix.Api.Auth.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Serilog;
using Serilog.Events;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrotix.MCP.Authorization;

public static class McpAuthFilter
{
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static McpRequestHandler<CallToolRequestParams, CallToolResult> Wrap(McpRequestHandler<CallToolRequestParams, CallToolResult> next, bool allowUnauthenticated)
    {
        ArgumentNullException.ThrowIfNull(next);

        return async (request, cancellationToken) =>
        {
            // Only the first matching attribute counts, and a primitive that is not an
            // McpServerTool yields null, so it passes through unchecked.
            var required = (request.MatchedPrimitive as McpServerTool)?.Metadata.OfType<RequiresScopeAttribute>().FirstOrDefault();
            if (required is null)
                return await next(request, cancellationToken).ConfigureAwait(false);

            var logger = request.Services?.GetService<ILogger>();

            var accessor = request.Services?.GetService<IHttpContextAccessor>();
            var authContext = accessor?.HttpContext?.Items["Dalrotix.Auth.AuthContext"] as AuthContext;

            if (authContext is null)
            {
                // The flag only covers a missing auth context; a context that is present still
                // faces every check below.
                if (allowUnauthenticated)
                    return await next(request, cancellationToken).ConfigureAwait(false);

                Log("missing_token", "anonymous", level: LogEventLevel.Information);
                // No token was presented, so the challenge is a bare "Bearer" with no error
                // attributes.
                return Deny("missing_token", "The caller is not authenticated.", 401, null, challengeCarriesError: false);
            }

            if (authContext.Principal.CredentialKind != AuthCredentialKind.Bearer)
            {
                Log("invalid_token", authContext.Principal.SubjectId);
                return Deny("invalid_token", "MCP requires an OAuth bearer token.", 401, null);
            }

            if (!authContext.License.ApiEnabled)
            {
                Log("license_inactive", authContext.Principal.SubjectId);
                return Deny("license_inactive", "The Dalrotix licence for this device is not currently active.", 403, null);
            }

            // Services is non-null here, because a null provider leaves authContext null and the
            // method has already returned above.
            var authorizer = request.Services!.GetRequiredService<IScopeAuthorizer>();

            if (!authorizer.HasScope(authContext, required.Scope))
            {
                Log("insufficient_scope", authContext.Principal.SubjectId);
                return Deny("insufficient_scope", $"The caller lacks the required scope '{required.Scope}'.", 403, required.Scope);
            }

            return await next(request, cancellationToken).ConfigureAwait(false);

            // The local function captures logger and required; warnings are the default, and only
            // a missing token logs at Information.
            void Log(string errorCode, string subject, LogEventLevel level = LogEventLevel.Warning)
            {
                logger?.Write(level, "Denied tool call: {ErrorCode} for {Subject} requiring {RequiredScope}", errorCode, subject, required.Scope);
            }
        };
    }

    /// <summary>
    /// For insufficient_scope with scope "x" the challenge reads Bearer error="insufficient_scope",
    /// error_description="...", scope="x"; double quotes in the title become single quotes so the
    /// quoted string stays intact.
    /// </summary>
    static CallToolResult Deny(string type, string title, int status, string? requiredScope, bool challengeCarriesError = true)
    {
        var structuredError = JsonSerializer.SerializeToElement(new
        {
            type,
            title,
            status,
            requiredScope,
        }, JsonOptions);

        var wwwAuthenticate = challengeCarriesError
            ? $"Bearer error=\"{type}\", error_description=\"{title.Replace("\"", "'", StringComparison.Ordinal)}\"" +
              (requiredScope is null ? string.Empty : $", scope=\"{requiredScope}\"")
            : "Bearer";

        return new CallToolResult
        {
            IsError = true,
            Content = [new TextContentBlock { Text = title }],
            StructuredContent = structuredError,
            Meta = new JsonObject
            {
                ["mcp/www_authenticate"] = new JsonArray(JsonValue.Create(wwwAuthenticate)),
            },
        };
    }
}
