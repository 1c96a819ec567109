/*
 * Defines the contract for making new API key strings; ApiKeyService implements it.
 */
namespace Dalrotix.Common.Api.Authentication.ApiKeys;

public interface IApiKeyService
{
    string GenerateApiKey();
}
