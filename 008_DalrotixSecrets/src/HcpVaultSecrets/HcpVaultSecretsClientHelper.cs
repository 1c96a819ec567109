/*
 * Copies HCP_ settings from user secrets and environment variables into the process environment,
 * so a client built without options can read them; call it before constructing that client. Errors
 * are logged as fatal and swallowed.
 */
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Dalrotix.Secrets.HcpVaultSecrets;

public static class HcpVaultSecretsClientHelper
{
    public static void SetHcpVaultSecretsEnvironmentVariables<TUserSecrets>(ILogger logger) where TUserSecrets : class
    {
        try
        {
            // Environment variables are added last, so they override user secrets with the same
            // key.
            var connectionStrings = new ConfigurationBuilder().AddUserSecrets<TUserSecrets>().AddEnvironmentVariables().Build();

            foreach (var connectionString in connectionStrings.GetChildren())
            {
                if (connectionString.Key.StartsWith("HCP_") && !string.IsNullOrWhiteSpace(connectionString.Value))
                {
                    System.Environment.SetEnvironmentVariable(connectionString.Key, connectionString.Value);
                }
            }
        }
        catch (Exception ex)
        {
            logger.Fatal(ex, "Error setting HCP Vault secrets environment variables");
        }
    }
}
