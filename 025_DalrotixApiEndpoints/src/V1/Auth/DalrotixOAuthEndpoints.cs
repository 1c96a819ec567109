/*
 * Serves the authorize and device-verification endpoints of an OpenIddict server, plus a consent
 * bridge through which a separate caller approves or denies a pending authorization. A request to
 * /oauth/authorize either signs in the licence subject at once, reuses a stored permanent
 * authorization, or records a pending consent in PendingConsentStore and returns an HTML page that
 * polls the status route. Once the approve or deny route changes that entry, the page replays the
 * original query against /oauth/authorize, which then finds the new authorization or the denied
 * entry. The store is the state both route groups share, so both Map methods must run for the
 * explicit-consent path to finish.
 */
namespace Dalrotix.Api.Endpoints.V1.Auth;

using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using Dalrotix.Api.Auth;
using Dalrotix.Api.Auth.Abstractions;
using Dalrotix.Api.Auth.Consent;
using Dalrotix.Api.Auth.OpenIddict;
using static OpenIddict.Abstractions.OpenIddictConstants;

/// <summary>
/// Native OAuth 2.1 authorization server endpoints and the consent bridge used by the interstitial page and the Desktop UX.
/// </summary>
public static class DalrotixOAuthEndpoints
{
    /// <summary>
    /// Maps the authorization, verification, and protected-resource metadata endpoints of the native authorization server.
    /// </summary>
    /// <param name="app">Endpoint route builder.</param>
    /// <returns>The same endpoint route builder.</returns>
    public static IEndpointRouteBuilder MapDalrotixOAuth(this IEndpointRouteBuilder app)
    {
        // A null builder throws before any route is registered.
        ArgumentNullException.ThrowIfNull(app);

        // Both verbs are mapped because the handler reads the request through
        // GetOpenIddictServerRequest, which covers query-string and form-post requests alike; the
        // interstitial page always resumes with a GET.
        app.MapMethods("/oauth/authorize", ["GET", "POST"], HandleAuthorize);
        app.MapMethods("/oauth/verify", ["GET", "POST"], HandleVerifyAsync);
        // Advertises this server as the authorization server for the configured resource, using
        // the same issuer logic as ResolveIssuer.
        app.MapGet("/.well-known/oauth-protected-resource", HandleProtectedResourceMetadata);

        return app;
    }

    /// <summary>
    /// Builds the protected-resource metadata document from the configured resource and the
    /// resolved issuer.
    /// </summary>
    private static IResult HandleProtectedResourceMetadata(
        HttpContext context,
        [FromServices] IOptionsMonitor<OpenIddictServerOptions> serverOptions,
        [FromServices] OAuthResourceOptions resourceOptions)
    {
        var issuer = ResolveIssuer(context, serverOptions.CurrentValue.Issuer);
        var metadata = new ProtectedResourceMetadata
        {
            Resource = resourceOptions.McpResource,
            AuthorizationServers = [issuer],
            ScopesSupported = ["projects:read", "audits:read", "audit-data:read", "schedules:read", "docs:read"],
            BearerMethodsSupported = ["header"]
        };

        return Results.Json(metadata);
    }

    /// <summary>
    /// Returns the configured issuer when one is set, otherwise an origin built from the current
    /// request, never with a trailing slash.
    /// </summary>
    private static string ResolveIssuer(HttpContext context, Uri? configuredIssuer)
    {
        if (configuredIssuer is not null)
        {
            return configuredIssuer.AbsoluteUri.TrimEnd('/');
        }

        // A request carrying the X-Dalrotix-Relay header is reported as https whatever scheme it
        // arrived on.
        var scheme = context.Request.Headers.ContainsKey("X-Dalrotix-Relay")
            ? Uri.UriSchemeHttps
            : context.Request.Scheme;

        return $"{scheme}://{context.Request.Host}";
    }

    /// <summary>
    /// Decides each authorize request: sign in directly, reuse a stored grant, report a denial or
    /// consent error, or show the waiting page backed by a pending consent entry.
    /// </summary>
    private static async Task<IResult> HandleAuthorize(
        HttpContext context,
        [FromServices] ILicenseContext licenseContext,
        [FromServices] IOpenIddictApplicationManager applicationManager,
        [FromServices] IOpenIddictAuthorizationManager authorizationManager,
        [FromServices] PendingConsentStore pendingConsents,
        [FromServices] ConsentGateOptions consentOptions)
    {
        // A missing OpenIddict request is raised as an exception, not returned as an OAuth error.
        var request = context.GetOpenIddictServerRequest()
            ?? throw new InvalidOperationException("The OpenIddict request cannot be retrieved.");

        var subject = licenseContext.GetCurrent().SubjectId;
        // Every token binds its subject claim to this value, so a blank or whitespace subject is
        // refused before any client lookup.
        if (string.IsNullOrWhiteSpace(subject))
        {
            return Results.Forbid(
                AccessDenied("No licence subject is available to bind the token to."),
                [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
        }

        var clientId = request.ClientId!;

        // The prefix test is ordinal and case-sensitive: with the option on, "dcr-abc" is rejected
        // with unauthorized_client while "DCR-abc" passes this check.
        if (consentOptions.DenyDynamicClientRegistrationClients
            && clientId.StartsWith("dcr-", StringComparison.Ordinal))
        {
            return Results.Forbid(
                AuthorizeError("unauthorized_client", "This client is not permitted to authorize on this server."),
                [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
        }

        var application = await applicationManager.FindByClientIdAsync(clientId)
            ?? throw new InvalidOperationException("The client application cannot be found.");

        var applicationId = await applicationManager.GetIdAsync(application)
            ?? throw new InvalidOperationException("The client application has no identifier.");

        // The consent type decides whether the consent bridge is involved at all.
        var consentType = await applicationManager.GetConsentTypeAsync(application);

        // With first-use consent off, or any consent type other than explicit (including null),
        // the subject is signed in without storing or checking an authorization.
        if (!consentOptions.EnableFirstUseConsent || !string.Equals(consentType, ConsentTypes.Explicit, StringComparison.Ordinal))
        {
            return SignInSubject(request, subject);
        }

        // prompt=consent bypasses stored authorizations, so the user is asked again even when a
        // grant exists, unless the pending entry for this request has just been approved.
        var earlier = pendingConsents.FindByClientAndSubject(clientId, subject);
        if (!request.HasPromptValue(OpenIddictConstants.PromptValues.Consent)
            || (earlier is not null && pendingConsents.ReadStatus(earlier.Token) == PendingConsentResult.Approved))
        {
            object? authorization = null;
            // Only the first match is used; the filter uses the application's internal id from
            // GetIdAsync, not the client_id string, and requires a valid permanent grant covering
            // the requested scopes.
            await foreach (var match in authorizationManager.FindAsync(
                subject: subject,
                client: applicationId,
                status: OpenIddictConstants.Statuses.Valid,
                type: OpenIddictConstants.AuthorizationTypes.Permanent,
                scopes: request.GetScopes()))
            {
                authorization = match;
                break;
            }

            if (authorization is not null)
            {
                // Clearing the entry after a grant is used means a later prompt=consent request
                // for this client and subject starts a fresh consent instead of reusing this
                // approval.
                pendingConsents.RemoveByClientAndSubject(clientId, subject);

                var identity = new ClaimsIdentity(TokenValidationParameters.DefaultAuthenticationType, Claims.Name, Claims.Role);
                identity.SetClaim(Claims.Subject, subject);
                identity.SetScopes(request.GetScopes());
                identity.SetResources(request.GetResources());
                // Unlike SignInSubject, this identity carries the stored authorization's id,
                // linking issued tokens to that grant.
                identity.SetAuthorizationId(await authorizationManager.GetIdAsync(authorization));
                identity.SetDestinations(_ => [OpenIddictConstants.Destinations.AccessToken]);

                return Results.SignIn(new ClaimsPrincipal(identity), authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
            }
        }

        // Any entry for this client and subject is fetched again here, since the stored-grant
        // branch may not have run.
        var pending = pendingConsents.FindByClientAndSubject(clientId, subject);
        // A denial is consumed once: the entry is removed before the error is returned, so the
        // next attempt opens a new consent.
        if (pending is not null && pending.Status == ConsentStatus.Denied)
        {
            pendingConsents.Remove(pending.Token);
            return Results.Forbid(
                AuthorizeError("access_denied", "The resource owner denied the authorization request."),
                [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
        }

        // Checked after the denial branch, so prompt=none still reports access_denied for a denied
        // request and consent_required otherwise.
        if (request.HasPromptValue(OpenIddictConstants.PromptValues.None))
        {
            return Results.Forbid(
                AuthorizeError("consent_required", "Interactive consent is required for this connection."),
                [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
        }

        // An existing entry is reused as it stands, keeping the query string captured by the first
        // request.
        if (pending is null)
        {
            var displayName = await applicationManager.GetDisplayNameAsync(application);

            // Form posts are re-encoded as a query string so the page can resume with a GET;
            // fields client_id=a and scope=b become "?client_id=a&scope=b". A missing display name
            // falls back to the client id.
            pending = pendingConsents.CreateOrReuse(
                clientId,
                subject,
                displayName ?? clientId,
                [.. request.GetScopes()],
                context.Request.HasFormContentType
                    ? QueryString.Create(context.Request.Form).Value ?? ""
                    : context.Request.QueryString.Value ?? "");
        }

        // The browser gets a 200 HTML page instead of a sign-in result and stays on it until the
        // consent is decided.
        return Results.Content(BuildInterstitial(pending), "text/html");
    }

    /// <summary>
    /// Issues a token for the subject with the requested scopes and resources and no authorization
    /// id, so no stored grant backs it.
    /// </summary>
    private static IResult SignInSubject(OpenIddictRequest request, string subject)
    {
        var identity = new ClaimsIdentity(TokenValidationParameters.DefaultAuthenticationType, Claims.Name, Claims.Role);
        identity.SetClaim(Claims.Subject, subject);
        identity.SetScopes(request.GetScopes());
        identity.SetResources(request.GetResources());
        identity.SetDestinations(_ => [OpenIddictConstants.Destinations.AccessToken]);

        return Results.SignIn(new ClaimsPrincipal(identity), authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }

    private static string BuildInterstitial(PendingConsent pending)
    {
        // The token is HTML-encoded because it is placed in an attribute, while the query is
        // JSON-serialised into a quoted string literal the script appends to /oauth/authorize.
        var token = HtmlEncoder.Default.Encode(pending.Token);
        var queryJson = System.Text.Json.JsonSerializer.Serialize(pending.OriginalQueryString);

        // In this $$ raw string, {{...}} are interpolations and single braces stay literal
        // JavaScript. The script polls every 1500 ms, resumes on approved or denied so the
        // authorize handler decides the outcome, stops on expired, and retries after fetch errors.
        return $$"""
            <!DOCTYPE html>
            <html lang="en">
            <head>
                <meta charset="utf-8">
                <title>Waiting for approval in Dalrotix</title>
            </head>
            <body data-consent-token="{{token}}">
                <p>Open Dalrotix Desktop to approve this connection. This page continues automatically.</p>
                <p id="state"></p>
                <script>
                    (function () {
                        var token = document.body.getAttribute('data-consent-token');
                        var query = {{queryJson}};
                        var stateEl = document.getElementById('state');
                        function resume() { location.replace('/oauth/authorize' + query); }
                        function poll() {
                            fetch('/oauth/consent/' + encodeURIComponent(token) + '/status', { cache: 'no-store' })
                                .then(function (r) { return r.json(); })
                                .then(function (body) {
                                    var status = body && body.status;
                                    if (status === 'approved' || status === 'denied') { resume(); return; }
                                    if (status === 'expired') { stateEl.textContent = 'This request expired. Retry the connection from Claude.'; return; }
                                    setTimeout(poll, 1500);
                                })
                                .catch(function () { setTimeout(poll, 1500); });
                        }
                        poll();
                    })();
                </script>
            </body>
            </html>
            """;
    }

    /// <summary>
    /// OpenIddict reads these two properties when Forbid is issued under its scheme and turns them
    /// into the OAuth error and error_description of the response.
    /// </summary>
    private static AuthenticationProperties AuthorizeError(string error, string description) =>
        new(new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            [OpenIddictServerAspNetCoreConstants.Properties.Error] = error,
            [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = description
        });

    /// <summary>
    /// Completes a device-flow verification by issuing a token for the licence subject with the
    /// scopes attached to the resolved device request.
    /// </summary>
    private static async Task<IResult> HandleVerifyAsync(
        HttpContext context,
        [FromServices] ILicenseContext licenseContext,
        [FromServices] OAuthResourceOptions resourceOptions)
    {
        // The result is discarded; the call only makes the handler throw when OpenIddict has no
        // request for this route.
        _ = context.GetOpenIddictServerRequest()
            ?? throw new InvalidOperationException("The OpenIddict request cannot be retrieved.");

        // Authenticating with the server scheme yields the principal tied to the submitted user
        // code; a null principal means no device request was matched.
        var authenticateResult = await context.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme).ConfigureAwait(false);

        if (authenticateResult.Principal is null)
        {
            return Results.Forbid(
                AccessDenied("The device code could not be resolved."),
                [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
        }

        var subject = licenseContext.GetCurrent().SubjectId;

        if (string.IsNullOrWhiteSpace(subject))
        {
            return Results.Forbid(
                AccessDenied("No licence subject is available to bind the token to."),
                [OpenIddictServerAspNetCoreDefaults.AuthenticationScheme]);
        }

        var identity = new ClaimsIdentity(TokenValidationParameters.DefaultAuthenticationType, Claims.Name, Claims.Role);
        identity.SetClaim(Claims.Subject, subject);
        // Scopes come from the device request, but the resource is always the configured one,
        // unlike the authorize path, which copies the request's resources.
        identity.SetScopes(authenticateResult.Principal.GetScopes());
        identity.SetResources(resourceOptions.McpResource);
        identity.SetDestinations(_ => [OpenIddictConstants.Destinations.AccessToken]);

        return Results.SignIn(new ClaimsPrincipal(identity), authenticationScheme: OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
    }

    private static AuthenticationProperties AccessDenied(string description) =>
        new(new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.AccessDenied,
            [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = description
        });

    /// <summary>
    /// Maps the internal consent bridge and public status endpoints of the native authorization server.
    /// </summary>
    /// <param name="app">Endpoint route builder.</param>
    /// <returns>The same endpoint route builder.</returns>
    public static IEndpointRouteBuilder MapDalrotixConsent(this IEndpointRouteBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // The status route takes only the token, while the three internal routes each run
        // RelayDenial before touching the store.
        app.MapGet("/oauth/consent/{token}/status", HandleConsentStatus);
        app.MapPost("/internal/mcp-consent/{token}/approve", HandleConsentApproveAsync);
        app.MapPost("/internal/mcp-consent/{token}/deny", HandleConsentDeny);
        app.MapGet("/internal/mcp-consent/pending", HandleConsentPending);

        return app;
    }

    /// <summary>
    /// Lets the waiting page learn how a consent token stands without any other input.
    /// </summary>
    private static IResult HandleConsentStatus(string token, [FromServices] PendingConsentStore pendingConsents)
    {
        // An Approved entry maps to "approved" and Denied maps to "denied"; anything unknown is
        // reported as "expired".
        var status = pendingConsents.ReadStatus(token) switch
        {
            PendingConsentResult.Approved => "approved",
            PendingConsentResult.Denied => "denied",
            PendingConsentResult.Pending => "pending",
            _ => "expired"
        };

        return Results.Json(new ConsentStatusResponse(status));
    }

    /// <summary>
    /// Claims a pending entry, stores a permanent authorization for its subject, client and scopes,
    /// then marks the entry approved.
    /// </summary>
    private static async Task<IResult> HandleConsentApproveAsync(
        string token,
        HttpContext context,
        [FromServices] PendingConsentStore pendingConsents,
        [FromServices] IOpenIddictApplicationManager applicationManager,
        [FromServices] IOpenIddictAuthorizationManager authorizationManager)
    {
        // When RelayDenial reports it has rejected the request, the handler returns Results.Empty
        // and leaves the response to it.
        if (await RelayDenial.TryRejectAsync(context).ConfigureAwait(false))
        {
            return Results.Empty;
        }

        // A null claim means the entry cannot be approved now; a repeat approve of an already
        // approved token still answers "approved", and anything else gets 410.
        var pending = pendingConsents.TryBeginApproval(token);
        if (pending is null)
        {
            return pendingConsents.ReadStatus(token) == PendingConsentResult.Approved
                ? Results.Json(new ConsentDecisionResponse("approved"))
                : ConsentGone();
        }

        try
        {
            var application = await applicationManager.FindByClientIdAsync(pending.ClientId)
                ?? throw new InvalidOperationException("The client application cannot be found.");

            var applicationId = await applicationManager.GetIdAsync(application)
                ?? throw new InvalidOperationException("The client application has no identifier.");

            var identity = new ClaimsIdentity(TokenValidationParameters.DefaultAuthenticationType, Claims.Name, Claims.Role);
            identity.SetClaim(Claims.Subject, pending.Subject);
            identity.SetScopes(pending.Scopes);

            // The grant is created before CompleteApproval, so the status only reads approved once
            // the authorization the authorize handler looks for exists; reversing the order would
            // let the page resume too early.
            await authorizationManager.CreateAsync(
                identity: identity,
                subject: pending.Subject,
                client: applicationId,
                type: OpenIddictConstants.AuthorizationTypes.Permanent,
                scopes: [.. pending.Scopes]);

            pendingConsents.CompleteApproval(token);

            return Results.Json(new ConsentDecisionResponse("approved"));
        }
        catch
        {
            // Any failure releases the claim so the same token can be approved again, then the
            // exception propagates.
            pendingConsents.AbandonApproval(token);
            throw;
        }
    }

    /// <summary>
    /// Marks the entry denied; the authorize handler later removes it and returns access_denied.
    /// </summary>
    private static async Task<IResult> HandleConsentDeny(
        string token,
        HttpContext context,
        [FromServices] PendingConsentStore pendingConsents)
    {
        if (await RelayDenial.TryRejectAsync(context).ConfigureAwait(false))
        {
            return Results.Empty;
        }

        // MarkDenied returning false leads to the same 410 response as an unknown token.
        return pendingConsents.MarkDenied(token)
            ? Results.Json(new ConsentDecisionResponse("denied"))
            : ConsentGone();
    }

    /// <summary>
    /// Lists entries still waiting for a decision for the caller that approves or denies them.
    /// </summary>
    private static async Task<IResult> HandleConsentPending(
        HttpContext context,
        [FromServices] PendingConsentStore pendingConsents)
    {
        if (await RelayDenial.TryRejectAsync(context).ConfigureAwait(false))
        {
            return Results.Empty;
        }

        var live = pendingConsents.ListLive();
        // Only Pending entries are listed, and the expiry shown is computed here as creation plus
        // five minutes, so an entry created at 12:00:00 UTC reports 12:05:00.
        var summaries = live
            .Where(static entry => entry.Status == ConsentStatus.Pending)
            .Select(static entry => new PendingConsentSummary(
                entry.Token,
                entry.ClientId,
                entry.DisplayName,
                [.. entry.Scopes],
                entry.CreatedUtc.Add(TimeSpan.FromMinutes(5))))
            .ToList();

        return Results.Json(summaries);
    }

    /// <summary>
    /// Shared 410 problem response for consent tokens the store cannot act on.
    /// </summary>
    private static IResult ConsentGone() =>
        Results.Problem(
            detail: "The consent request is unknown or has expired. Retry the connection from Claude.",
            statusCode: StatusCodes.Status410Gone,
            title: "Consent request not found");
}
