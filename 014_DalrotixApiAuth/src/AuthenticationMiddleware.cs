using System.Diagnostics;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Core.Api.Middleware;
using Dalrotix.Monitoring.CorrelationId;

using Serilog.Context;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace Dalrotix.Api.Auth;

/// <summary>Application middleware that pulls the credential from the inbound
/// request, runs it through the authenticator chain, and attaches an
/// <see cref="AuthContext"/> (carrying the principal and current licence) to
/// <c>HttpContext.Items</c> so downstream filters and dispatchers can read it.
/// On a failure outcome the middleware writes the RFC 7807 problem response
/// directly and short-circuits; success outcomes
/// pass through to the rest of the pipeline, where every filter independently
/// reads the attached context.</summary>
public sealed class AuthenticationMiddleware(
    RequestDelegate next,
    ICredentialAuthenticator authenticator,
    IAuthContextFactory contextFactory,
    AuthProblemWriter problemWriter,
    Microsoft.Extensions.Logging.ILogger<AuthenticationMiddleware> logger)
{
    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // OAuth browser endpoints must be reachable before any credential exists, so they skip
        // authentication, the audit record and the AuthContext entirely.
        if (OAuthEndpointPaths.IsUnauthenticatedBrowserEndpoint(context.Request.Path))
        {
            await next(context).ConfigureAwait(false);
            return;
        }

        // An absent credential still goes through the authenticator as kind None rather than
        // short-circuiting here.
        var credential = ExtractCredential(context);
        var result = await authenticator.AuthenticateAsync(
            credential, context.RequestAborted).ConfigureAwait(false);

        // Both checks are needed: a success flag without a principal is treated as a failure.
        if (!result.IsAuthenticated || result.Principal is null)
        {
            var errorCode = result.ErrorCode ?? "invalid_credentials";
            // The denial is recorded before the response is written, so the audit holds a failure
            // even if the client disconnects afterwards.
            await RecordEventAsync(context, AuthEventKind.Denied, null, errorCode).ConfigureAwait(false);
            // Every failure maps to 401; the status never reveals whether a key was unknown,
            // mistyped or revoked.
            var (status, defaultCode, defaultDescription) = DescribeFailure(credential.Kind, result.ErrorCode);
            defaultDescription = AppendResourceMetadata(defaultDescription, context);
            await problemWriter.WriteAsync(context, status, defaultCode, "Authentication failed.", errorCode, defaultDescription).ConfigureAwait(false);
            return;
        }

        var authContext = contextFactory.Create(result.Principal);
        // Filters read this exact key; AuthenticationFilter answers 401 when it is absent.
        context.Items["Dalrotix.Auth.AuthContext"] = authContext;

        // An OAuth request whose subject is the identity the Host already verified
        // carries no separate identity scope: the event is recorded and the request
        // passes straight through.
        if (result.Principal.CredentialKind == AuthCredentialKind.Bearer
            && UserRequestLoggingMiddleware.IsVerifiedHostSubject(context, result.Principal.SubjectId))
        {
            await RecordEventAsync(context, AuthEventKind.Success, result.Principal).ConfigureAwait(false);
            await next(context).ConfigureAwait(false);
            return;
        }

        // The principal id is bound for the request's whole scope: Serilog's log
        // context enriches every log line on the request, and the same keys are set
        // on Activity.Current for the request span. The id, never the credential, is
        // what is bound.
        var user = result.Principal.CredentialKind != AuthCredentialKind.ApiKey
            ? result.Principal.SubjectId
            : (result.Principal.CredentialId ?? result.Principal.SubjectId);
        // user.id and the namespace are set to null explicitly so these request logs carry no
        // end-user identity.
        var stampers = new List<ILogEventEnricher>
        {
            new PropertyEnricher("dalrotix.principal.id", user),
            new PropertyEnricher("dalrotix.principal.kind", "service"),
            new PropertyEnricher("user.id", null),
            new PropertyEnricher("dalrotix.user.namespace", null),
        };
        // Activity.Current is null when no trace is active; the null-conditional calls then do
        // nothing.
        Activity.Current?.SetTag("dalrotix.principal.id", user);
        Activity.Current?.SetTag("dalrotix.principal.kind", "service");
        Activity.Current?.SetTag("user.id", null);
        Activity.Current?.SetTag("dalrotix.user.namespace", null);

        // On Cloud the configuration carries the account and tenant identities; they
        // are stamped for logs and telemetry only.
        var config = context.RequestServices.GetService<Dalrotix.WebsiteAuditor.Abstractions.Configuration.DalrotixConfig>();
        // Only positive ids are stamped, and only on Cloud.
        if (config?.IsCloud == true && config.UserId > 0)
        {
            var account = config.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            stampers.Add(new PropertyEnricher("dalrotix.account.id", account));
            Activity.Current?.SetTag("dalrotix.account.id", account);
        }

        if (config?.IsCloud == true
            && config.CloudLicenseId is int tenant
            && tenant > 0)
        {
            var tenantValue = tenant.ToString(System.Globalization.CultureInfo.InvariantCulture);
            stampers.Add(new PropertyEnricher("dalrotix.tenant.id", tenantValue));
            Activity.Current?.SetTag("dalrotix.tenant.id", tenantValue);
        }

        // Disposal at the end of the method pops these properties, even when a later component
        // throws.
        using var identityScope = LogContext.Push(stampers.ToArray());
        await RecordEventAsync(context, AuthEventKind.Success, result.Principal).ConfigureAwait(false);
        await next(context).ConfigureAwait(false);
    }

    private static async ValueTask RecordEventAsync(HttpContext context, AuthEventKind kind, AuthPrincipal? principal, string? errorCode = null)
    {
        // A missing sink registration skips auditing silently rather than failing the request.
        var sink = context.RequestServices.GetService<IAuthEventSink>();
        if (sink is null)
        {
            return;
        }

        // MCP traffic lives under the /mcp prefix, every other endpoint is the plain
        // REST surface.
        var surface = context.Request.Path.StartsWithSegments("/mcp")
            ? "mcp"
            : "rest";

        var evt = new AuthEvent(
            Kind: kind,
            SubjectId: principal?.SubjectId,
            CredentialId: principal?.CredentialId,
            Transport: surface,
            Target: context.Request.Path.ToString(),
            ErrorCode: errorCode,
            IpAddress: context.Connection.RemoteIpAddress?.ToString(),
            UserAgent: context.Request.Headers.UserAgent.ToString() is { Length: > 0 } ua ? ua : null,
            OccurredAtUtc: DateTimeOffset.UtcNow)
        {
            // Ties the audit row to the request's correlation id.
            RequestId = RequestCorrelationContext.Resolve(context).RequestId,
        };

        await sink.RecordAsync(evt, context.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>Pulls the credential from the request:
    /// X-Api-Key first (the explicit predictable header), then a Bearer header for
    /// an OAuth 2.1 / JWT. An absent credential is represented by
    /// <see cref="AuthCredentialKind.None"/> so the authenticator chain can fall
    /// through cleanly without an exception path.</summary>
    private static AuthCredential ExtractCredential(HttpContext context)
    {
        // X-Api-Key wins when both headers are sent; a whitespace-only value falls through to
        // Authorization.
        if (context.Request.Headers.TryGetValue("X-Api-Key", out var apiKeyValue)
            && !string.IsNullOrWhiteSpace(apiKeyValue))
        {
            return new AuthCredential(AuthCredentialKind.ApiKey, apiKeyValue.ToString());
        }

        var authorization = context.Request.Headers.Authorization.ToString();
        // Scheme matching ignores case ("bearer x" works), and the token is trimmed.
        if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return new AuthCredential(AuthCredentialKind.Bearer,
                authorization["Bearer ".Length..].Trim());
        }

        return new AuthCredential(AuthCredentialKind.None, null);
    }

    /// <summary>Maps an authentication failure to the RFC 7807
    /// problem-response shape: status code (401 for credential rejection - an
    /// indistinguishable rejection covering an unknown, mistyped or revoked
    /// credential alike per OWASP A07:2025), problem slug, and the
    /// "WWW-Authenticate" challenge string (OAuth errors carry the matching
    /// error attribute).</summary>
    private static (int Status, string Type, string? Description) DescribeFailure(AuthCredentialKind kind, string? errorCode)
    {
        // With no error code, a bearer token yields "invalid_token" and any other kind
        // "invalid_credentials".
        var slug = errorCode ?? (kind == AuthCredentialKind.Bearer ? "invalid_token" : "invalid_credentials");
        return (StatusCodes.Status401Unauthorized, "Unauthorized", $"Bearer error=\"{slug}\"");
    }

    private static string AppendResourceMetadata(string? wwwAuthenticate, HttpContext context)
    {
        // Empty input is returned unchanged, with no metadata appended.
        if (string.IsNullOrEmpty(wwwAuthenticate))
        {
            return wwwAuthenticate!;
        }

        // The relay header forces https in the metadata URL whatever scheme the request arrived
        // on.
        var scheme = context.Request.Headers.ContainsKey("X-Dalrotix-Relay")
            ? Uri.UriSchemeHttps : context.Request.Scheme;
        var resource = $"{scheme}://{context.Request.Host}/.well-known/oauth-protected-resource";
        return $"{wwwAuthenticate}, resource_metadata=\"{resource}\"";
    }
}
