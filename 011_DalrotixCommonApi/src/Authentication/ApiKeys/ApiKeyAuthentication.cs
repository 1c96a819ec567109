/*
 * Authenticates requests by an API key read from a request header, as an ASP.NET Core
 * authentication handler. Endpoints carrying AllowAnonymous metadata skip the key check and get a
 * ticket marking the caller as anonymous. Otherwise the injected validator judges the header value
 * and supplies the principal. A ticket is issued only when both succeed; other paths log an error
 * and fail with one shared message.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

using System.Text.Encodings.Web;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Dalrotix.Common.Api.Authentication.ApiKeys;

public sealed class ApiKeyAuthentication(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IApiKeyValidator apiKeyValidator) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    private readonly ILoggerFactory _logger = logger;
    private readonly IApiKeyValidator _apiKeyValidator = apiKeyValidator;

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        //allow anonymous requests to access public endpoints
        if (IsPublicEndpoint())
        {
            // Returning success rather than no result gives public endpoints a user with an
            // Anonymous UserType claim under this scheme.
            return AnonymousAuthenticationResult();
        }

        // look up api from header
        if (!Request.Headers.TryGetValue(ApiKeyConstants.HttpHeaderName, out var apiKeyFromHttpHeader))
        {
            Logger.LogError("Management API Validation Failed: API Key HTTP Header Missing");
            return Task.FromResult(AuthenticateResult.Fail("Invalid API credentials!"));
        }

        // validate api key
        if (_apiKeyValidator.IsValid(Scheme.Name, apiKeyFromHttpHeader, out var principal) && principal != null)
        {
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(principal!, Scheme.Name)));
        }

        // A null principal is logged this way whether or not the key itself was accepted.
        if (principal is null)
        {
            Logger.LogError("Management API Validation Failed: Principal is null.");
        }
        else
        {
            Logger.LogError("Management API Validation Failed: Invalid Key");
        }

        return Task.FromResult(AuthenticateResult.Fail("Invalid API credentials!"));
    }

    private Task<AuthenticateResult> AnonymousAuthenticationResult()
    {
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(
            new GenericPrincipal(new ClaimsIdentity([new("UserType", ApiUserType.Anonymous.ToString())], Scheme.Name),
                null), Scheme.Name)));
    }

    /// <summary>
    /// Comparing with true turns a null endpoint into false, so the key check still runs.
    /// </summary>
    private bool IsPublicEndpoint()
        => Context.GetEndpoint()?.Metadata.OfType<AllowAnonymousAttribute>().Any() == true;
}
