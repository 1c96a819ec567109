using System.Diagnostics;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Core.Api.Middleware;

namespace Dalrotix.MCP.Diagnostics;

/// <summary>
/// Shared MCP tool tracing: the source and activity helpers used by the tool diagnostics filter on both
/// transports. The <c>Dalrotix.MCP.Tools</c> source is added to the tracer provider by the shared service
/// registration so the activities are collected whichever host is running.
/// </summary>
public static class McpTelemetry
{
    /// <summary>Activity source name for shared MCP tool tracing.</summary>
    public const string SourceName = "Dalrotix.MCP.Tools";

    /// <summary>Span name used for every MCP tool execution.</summary>
    public const string OperationName = "MCP tool";

    /// <summary>
    /// A single static source is kept for the process lifetime, and it is never disposed.
    /// </summary>
    private static readonly ActivitySource Source = new(SourceName);


    /// <summary>
    /// Starts the MCP tool span with the operation and request tags, and sets principal id/kind tags so a
    /// user-vs-service breakdown is queryable.
    /// </summary>
    internal static Activity? Start(IServiceProvider? services, string requestId)
    {
        // This returns null when no listener samples the source. Every tag call below is therefore
        // null-conditional.
        Activity? activity = Source.StartActivity(OperationName, ActivityKind.Internal);
        activity?.SetTag("operation", OperationName);
        activity?.SetTag("dalrotix.request.id", requestId);

        HttpContext? httpContext = services?.GetService<IHttpContextAccessor>()?.HttpContext;

        // The item key must match the one the auth pipeline stores under. A mismatch silently
        // leaves the span untagged by principal.
        if (httpContext?.Items["Dalrotix.Auth.AuthContext"] is AuthContext context)
        {
            // Only bearer (session) credentials are checked for a verified host identity. API keys and
            // other kinds always take the service branch.
            UserRequestLoggingMiddleware.VerifiedHostIdentity? identity = context.Principal.CredentialKind == AuthCredentialKind.Bearer
                ? UserRequestLoggingMiddleware.GetVerifiedHostIdentity(httpContext, context.Principal.SubjectId)
                : null;

            if (identity is not null)
            {
                activity?.SetTag("dalrotix.principal.id", identity.PrincipalId);
                activity?.SetTag("dalrotix.principal.kind", "user");
                // user.id is set only when a namespace exists. A null value leaves the tag unset.
                activity?.SetTag("user.id", identity.UserNamespace is null ? null : identity.PrincipalId);
                activity?.SetTag("dalrotix.user.namespace", identity.UserNamespace);
            }
            else
            {
                activity?.SetTag("dalrotix.principal.kind", "service");
                activity?.SetTag(
                    "dalrotix.principal.id",
                    context.Principal.CredentialKind == AuthCredentialKind.ApiKey
                        ? context.Principal.CredentialId ?? context.Principal.SubjectId
                        : context.Principal.SubjectId);
            }
        }

        return activity;
    }

    internal static void Complete(Activity? activity, string outcome)
    {
        activity?.SetTag("outcome", outcome);
        // Only "failure" marks an error. "success" and "cancelled" both leave the status Unset.
        activity?.SetStatus(outcome == "failure" ? ActivityStatusCode.Error : ActivityStatusCode.Unset);
    }
}
