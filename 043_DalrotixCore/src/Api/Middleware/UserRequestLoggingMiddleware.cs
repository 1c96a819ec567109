using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Serilog.Context;
using Serilog.Core.Enrichers;
using Dalrotix.Core.HttpServer.Jwt;
using System.Diagnostics;
using System.Globalization;
using System.Security.Claims;
using Dalrotix.WebsiteAuditor.Abstractions.Configuration;


namespace Dalrotix.Core.Api.Middleware;

public sealed class UserRequestLoggingMiddleware
{
    private RequestDelegate _next;
    private bool _usesManagementIdentity;

    public UserRequestLoggingMiddleware(RequestDelegate next, bool usesManagementIdentity)
    {
        _next = next;
        _usesManagementIdentity = usesManagementIdentity;
    }

    /// <summary>
    /// A private object instance as the Items key means no other code can read or overwrite this
    /// entry by guessing a string key.
    /// </summary>
    private static readonly object VerifiedHostPrincipalKey = new();

    /// <summary>
    /// Returns the host identity that this middleware verified on the HttpContext, or null when no identity was bound
    /// for the request — including when the subject does not match the expected value.
    /// </summary>
    public static VerifiedHostIdentity? GetVerifiedHostIdentity(HttpContext context, string subject)
    {
        // Returns null both when nothing was bound and when the bound subject differs; the
        // comparison is ordinal and case-sensitive.
        if (context.Items[VerifiedHostPrincipalKey] is not VerifiedHostIdentity identity ||
            !string.Equals(identity.Subject, subject, StringComparison.Ordinal))
        {
            return null;
        }

        return identity;
    }

    /// <summary>
    /// Returns whether the verified identity on the HttpContext carries the given <c>Subject</c> value.
    /// </summary>
    public static bool IsVerifiedHostSubject(HttpContext context, string subject)
        => GetVerifiedHostIdentity(context, subject) is not null;

    /// <summary>
    /// Identity record derived by <see cref="UserRequestLoggingMiddleware"/> and stamped on the
    /// <see cref="HttpContext"/>. <see cref="Subject"/> is the JWT <c>sub</c> claim; <see cref="PrincipalId"/> is the
    /// bearer-resolved user-id; <see cref="UserNamespace"/> is <c>"management"</c> for management identities and
    /// <c>null</c> otherwise.
    /// </summary>
    public sealed record VerifiedHostIdentity(string Subject, string PrincipalId, string? UserNamespace);

    /// <summary>
    /// Stamps the verified user-id (and the namespace, when management) on the log context and the current Activity
    /// for the duration of the request. Only stamps when a bearer resolved an id > 0; anonymous stays unscoped.
    /// </summary>
    public async Task Invoke(HttpContext context, DalrotixConfig config)
    {
        var authResult = await context.AuthenticateAsync("Bearer");
        // The fallback of 0 makes any unresolved user id land in the anonymous branch below.
        var userId = authResult.Succeeded
            ? JwtToken.GetUserId(authResult.Principal?.Identity as ClaimsIdentity, 0)
            : 0;

        // Anonymous or failed authentication skips all stamping and binds no identity, so
        // GetVerifiedHostIdentity returns null downstream.
        if (userId <= 0)
        {
            await _next(context);
            return;
        }

        // Invariant culture keeps the id free of group separators, so the log and trace values
        // stay comparable across hosts.
        var idString = userId.ToString(CultureInfo.InvariantCulture);
        var userNamespace = _usesManagementIdentity ? "management" : null;

        var logEnrichers = new List<PropertyEnricher>
        {
            new("UserId", userId),
            // Written as null when no namespace applies.
            new("user.id", userNamespace is null ? null : idString),
            // "management" for management identities, null otherwise.
            new("dalrotix.user.namespace", userNamespace),
            // Actor enrichers, stamped on every authenticated request.
            new("dalrotix.principal.id", idString),
            new("dalrotix.principal.kind", "user"),
        };

        // Mirror the same enrichers on the request Activity. No-op when no Activity is active.
        var activity = Activity.Current;
        activity?.SetTag("user.id", userNamespace is null ? null : idString);
        activity?.SetTag("dalrotix.user.namespace", userNamespace);
        activity?.SetTag("dalrotix.principal.id", idString);
        activity?.SetTag("dalrotix.principal.kind", "user");

        // Tenant and account ids are stamped only on cloud.
        if (config.IsCloud && config.CloudLicenseId is { } cloudLicenseId && cloudLicenseId > 0)
        {
            var tenantString = cloudLicenseId.ToString(CultureInfo.InvariantCulture);
            logEnrichers.Add(new("dalrotix.tenant.id", tenantString));
            activity?.SetTag("dalrotix.tenant.id", tenantString);
        }

        if (config.IsCloud && config.UserId > 0)
        {
            var accountString = config.UserId.ToString(CultureInfo.InvariantCulture);
            logEnrichers.Add(new("dalrotix.account.id", accountString));
            activity?.SetTag("dalrotix.account.id", accountString);
        }

        // The pushed properties stay on every log event until the request pipeline below completes
        // and the scope is disposed.
        using var _ = LogContext.Push(logEnrichers.ToArray());

        // Bound here and carried into the handler via HttpContext.Items so downstream endpoints can rely on the
        // resolved principal without re-authenticating. The subject comes from the "sub" claim, falling back to the
        // name identifier claim.
        var identityPrincipal = authResult.Principal;
        // When neither claim is present the subject is empty, so only callers passing an empty
        // subject would match it.
        var sub = identityPrincipal.FindFirst("sub")?.Value
            ?? identityPrincipal.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
            ?? string.Empty;

        var verifiedPrincipalId = userId.ToString(CultureInfo.InvariantCulture);
        context.Items[VerifiedHostPrincipalKey] = new VerifiedHostIdentity(sub, verifiedPrincipalId, userNamespace);
        // The identity is removed in finally so it never outlives this middleware's call, even
        // when a later component throws.
        try
        {
            await _next(context);
        }
        finally
        {
            context.Items.Remove(VerifiedHostPrincipalKey);
        }
    }
}
