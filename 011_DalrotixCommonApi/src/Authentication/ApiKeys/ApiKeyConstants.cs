/*
 * Holds the shared names that link the handler, its registration, the OpenAPI definition and the
 * claims.
 */
namespace Dalrotix.Common.Api.Authentication.ApiKeys;

public static class ApiKeyConstants
{
    public const string SchemeName = "ApiKey";
    public const string HttpHeaderName = "x-api-key";
    public const string ClaimUserTypeName = "UserType";
}
