/*
 * Registers the auth options and the HTTP context accessor, plus the problem writer, scope
 * authorizer, context factory and credential authenticator, all as singletons.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth
{
    /// <summary>
    /// Registers the public API trust-boundary contracts.
    /// </summary>
    public static class AuthServiceCollectionExtensions
    {
        public static IServiceCollection AddDalrotixApiAuth(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            ArgumentNullException.ThrowIfNull(services);
            ArgumentNullException.ThrowIfNull(configuration);

            // Binds the "ApiAuth" section; missing keys keep the defaults set in
            // DalrotixApiAuthOptions.
            services.Configure<DalrotixApiAuthOptions>(configuration.GetSection(DalrotixApiAuthOptions.SectionName));
            services.AddHttpContextAccessor();
            services.AddSingleton<AuthProblemWriter>();
            services.AddSingleton<IScopeAuthorizer, ScopeAuthorizer>();
            services.AddSingleton<IAuthContextFactory, AuthContextFactory>();
            // The API-key provider is optional here, and GetService returns null when it is not
            // registered. In that case every API-key credential fails as invalid_credentials.
            services.AddSingleton<ICredentialAuthenticator>(sp => new CompositeCredentialAuthenticator(
                sp.GetRequiredService<IHttpContextAccessor>(),
                sp.GetService<IApiKeyProvider>()));
            return services;
        }
    }
}
