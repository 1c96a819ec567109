/*
 * Defines the contract the API key handler calls to turn a header value into a principal.
 */
using System.Security.Principal;

namespace Dalrotix.Common.Api.Authentication.ApiKeys;

public interface IApiKeyValidator
{
    bool IsValid(string schemeName, string apiKey, out GenericPrincipal? principal);
}
