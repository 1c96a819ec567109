/*
 * Registers JWT bearer authentication and describes it in the NSwag document. AddJwtAuthentication
 * binds the Jwt section, registers the token-issuing service and makes "Bearer" the default for
 * authenticate, challenge and all other actions. AddJwtBearerConfiguration adds the handler under
 * that same default name. The defaults point to a scheme that exists only after the second call
 * has run.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using NSwag;
using NSwag.Generation.AspNetCore;
using NSwag.Generation.Processors.Security;

using System.Text;

namespace Dalrotix.Common.Api.Authentication.Jwt;
public static class JwtAuthenticationExtensions
{
    public static AuthenticationBuilder AddJwtAuthentication(this IServiceCollection services,
        IConfiguration config)
    {
        services.Configure<JwtConfig>(config.GetSection("Jwt"));
        services.AddSingleton<JwtAuthenticationService>();
        return services.AddAuthentication(options =>
        {
            options.DefaultAuthenticateScheme = "Bearer";
            options.DefaultChallengeScheme = "Bearer";
            options.DefaultScheme = "Bearer";
        });
    }

    public static AuthenticationBuilder AddJwtBearerConfiguration(
        this AuthenticationBuilder authenticationBuilder,
        JwtConfig jwtConfig)
    {
        authenticationBuilder.AddJwtBearer(o =>
        {
            // All four checks are on, so a token must match Issuer and Audience exactly, must not
            // be expired, and must be signed with the UTF-8 bytes of Key.
            o.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = jwtConfig.Issuer,
                ValidAudience = jwtConfig.Audience,
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtConfig.Key)),
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true
            };
        });

        return authenticationBuilder;
    }

    public static void UseJwtAuth(this AspNetCoreOpenApiDocumentGeneratorSettings settings)
    {
        // adds security scheme
        settings.AddSecurity("bearer", new OpenApiSecurityScheme
        {
            Type = OpenApiSecuritySchemeType.ApiKey,
            Name = "Authorization",
            In = OpenApiSecurityApiKeyLocation.Header,
            Description = "Bearer token authorization header"
        });

        // adds jwt operation processor
        settings.OperationProcessors.Add(new OperationSecurityScopeProcessor("bearer"));
    }
}
