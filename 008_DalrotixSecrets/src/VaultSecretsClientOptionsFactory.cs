/*
 * Binds a "Vault" configuration section from environment variables and user secrets into client
 * options, then overrides mount and path with the caller's values.
 */
using System;
using Microsoft.Extensions.Configuration;

namespace Dalrotix.Secrets
{
    public sealed class VaultSecretsClientOptionsFactory
    {
        public static VaultSecretsClientOptions Create<TUserSecrets>(string mount, string path)
            where TUserSecrets : class
        {
            var result = Create<TUserSecrets>();
            result.Mount = mount;
            result.Path = path;
            return result;
        }

        private static VaultSecretsClientOptions Create<TUserSecrets>() where TUserSecrets : class
        {
            var builder = new ConfigurationBuilder()
                .AddEnvironmentVariables()
                .AddEnvironmentVariables("Vault_")
                .AddUserSecrets<TUserSecrets>()
                .Build();

            // A missing section throws here, before the null check below.
            var section = builder.GetRequiredSection("Vault");
            return section?.Get<VaultSecretsClientOptions>() ?? throw new Exception("Vault configuration not found");
        }
    }
}
