/*
 * Registers the API key scheme in dependency injection and describes it in the NSwag OpenAPI
 * document. AddApiKeyAuthentication binds the ApiKey section to ApiKeySettings, which the
 * validator reads, and makes the scheme the default. UseApiKeyAuth declares the key as a header
 * value so that generated clients send it.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using NSwag.Generation.AspNetCore;
using NSwag;

using Dalrotix.Common.Api.Authentication.OpenApi;

namespace Dalrotix.Common.Api.Authentication.ApiKeys;

public static class ApiKeyAuthenticationExtensions
{
    public static IServiceCollection AddApiKeyAuthentication(this IServiceCollection services,
        IConfiguration config)
    {
        services.Configure<ApiKeySettings>(config.GetSection("ApiKey"));
        services
            .AddAuthorization()
            .AddAuthentication(ApiKeyConstants.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthentication>(ApiKeyConstants.SchemeName, null);

        return services;
    }

    public static void UseApiKeyAuth(this AspNetCoreOpenApiDocumentGeneratorSettings settings)
    {
        // adds security scheme
        settings.AddAuth(ApiKeyConstants.SchemeName, new OpenApiSecurityScheme
        {
            Name = ApiKeyConstants.HttpHeaderName,
            In = OpenApiSecurityApiKeyLocation.Header,
            Type = OpenApiSecuritySchemeType.ApiKey
        });
    }
}
