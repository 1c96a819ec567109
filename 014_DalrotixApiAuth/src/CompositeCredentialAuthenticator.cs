/*
 * Checks an incoming credential by kind. API keys go to an optional key provider, and bearer
 * tokens go through the OpenIddict validation scheme on the current HTTP context. A bearer
 * principal is built from the sub (or name-identifier) claim, an optional name claim and the
 * expanded scope claims. Any other credential kind, or a key that cannot be checked, fails as
 * invalid_credentials.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;
using OpenIddict.Validation.AspNetCore;
using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth
{
    /// <summary>
    /// Adapter for existing API-key and OAuth validation seams.
    /// </summary>
    public sealed class CompositeCredentialAuthenticator : ICredentialAuthenticator
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IApiKeyProvider? _apiKeyProvider;

        public CompositeCredentialAuthenticator(
            IHttpContextAccessor httpContextAccessor,
            IApiKeyProvider? apiKeyProvider = null)
        {
            _httpContextAccessor = httpContextAccessor
                ?? throw new ArgumentNullException(nameof(httpContextAccessor));
            _apiKeyProvider = apiKeyProvider;
        }

        public async ValueTask<AuthenticationResult> AuthenticateAsync(
            AuthCredential credential,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(credential);

            switch (credential.Kind)
            {
                case AuthCredentialKind.ApiKey:
                    // A whitespace-only key is never sent to the provider. Control falls through
                    // the break to the generic failure below.
                    if (_apiKeyProvider is not null && !string.IsNullOrWhiteSpace(credential.RawValue))
                    {
                        var apiKeyPrincipal = await _apiKeyProvider
                            .ResolveAsync(credential.RawValue, cancellationToken)
                            .ConfigureAwait(false);
                        return apiKeyPrincipal is null
                            ? AuthenticationResult.Failure("invalid_credentials")
                            : AuthenticationResult.Success(apiKeyPrincipal);
                    }

                    break;
                case AuthCredentialKind.Bearer:
                    // The raw credential value is not used for bearer tokens; validation reads the
                    // token from the ambient HttpContext instead.
                    return await AuthenticateBearerAsync().ConfigureAwait(false);
            }

            return AuthenticationResult.Failure("invalid_credentials");
        }

        private async ValueTask<AuthenticationResult> AuthenticateBearerAsync()
        {
            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext is null)
            {
                return AuthenticationResult.Failure("invalid_token");
            }

            AuthenticateResult result = await httpContext
                .AuthenticateAsync(OpenIddictValidationAspNetCoreDefaults.AuthenticationScheme)
                .ConfigureAwait(false);
            // If OpenIddict validation fails, the principal already on HttpContext.User is used,
            // which lets an identity set earlier in the pipeline still pass.
            System.Security.Claims.ClaimsPrincipal? user = result.Succeeded
                ? result.Principal
                : httpContext.User;

            if (user?.Identity?.IsAuthenticated != true)
            {
                return AuthenticationResult.Failure("invalid_token");
            }

            // "sub" is tried first and the name-identifier claim second, and a blank value from
            // either counts as missing.
            string? subject = user.FindFirst("sub")?.Value
                ?? user.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            if (string.IsNullOrWhiteSpace(subject))
            {
                return AuthenticationResult.Failure("invalid_token");
            }

            // Each scope claim holds space-separated values, so claims "read write" and "admin"
            // become read, write, admin before AuthScopes.Expand runs.
            var scopes = AuthScopes.Expand(user
                .FindAll("scope")
                .SelectMany(claim => claim.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
            string? displayName = user.FindFirst("name")?.Value;
            // Bearer principals carry no credential id; only the API-key provider supplies one.
            return AuthenticationResult.Success(new AuthPrincipal(
                subject,
                displayName,
                AuthCredentialKind.Bearer,
                CredentialId: null,
                Scopes: scopes));
        }
    }
}
