/*
 * Checks a presented API key against the configured key with an exact ordinal comparison. On a
 * match it builds a principal with an Admin UserType claim and the SystemAdmin role. An empty
 * configured key or an empty input fails and returns a null principal.
 */
using Microsoft.Extensions.Options;

using System.Security.Claims;
using System.Security.Principal;

namespace Dalrotix.Common.Api.Authentication.ApiKeys;

public class ApiKeyValidator : IApiKeyValidator
{
    private readonly IOptions<ApiKeySettings> _settings;

    public ApiKeyValidator(IOptions<ApiKeySettings> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
    }

    public bool IsValid(string schemeName, string apiKey, out GenericPrincipal? principal)
    {
        if (string.IsNullOrEmpty(_settings.Value.Key) || string.IsNullOrEmpty(apiKey))
        {
            principal = null;
            return false;
        }

        if (IsSystemAdminApiKey(apiKey))
        {
            var claims = new[]
            {
                new Claim(ApiKeyConstants.ClaimUserTypeName, ApiUserType.Admin.ToString())
            };

            var user = new ClaimsIdentity(claims, schemeName);

            principal = new GenericPrincipal(user, ["SystemAdmin"]);
            return true;
        }

        principal = null;
        return false;
    }

    private bool IsSystemAdminApiKey(string apiKey)
    {
        // Ordinal equality is case-sensitive, so a key that differs only in letter case fails.
        return _settings.Value.Key.Equals(apiKey, StringComparison.Ordinal);
    }
}
