/*
 * Reads single values from a Vault key-value version 2 secrets engine using token authentication.
 * The constructor builds one VaultClient from the options' Url and Token, and a logger tagged with
 * the options' Path and Mount. Each GetSecret overload then fetches the whole secret at a path,
 * looks up one key in its data and returns that value as a string. Neither overload lets a failure
 * escape: a missing response, an absent key, a null value or an exception each produce a log entry
 * and a null result, so callers must check for null.
 */
using System;
using System.Threading.Tasks;
using Serilog;
using VaultSharp;
using VaultSharp.V1.AuthMethods.Token;
using VaultSharp.V1.SecretsEngines.KeyValue.V2;

namespace Dalrotix.Secrets
{
    public sealed class VaultSecretsClient
    {
        private readonly VaultSecretsClientOptions _options;
        private readonly ILogger _logger;
        private readonly VaultClient _vaultClient;

        public VaultSecretsClient(VaultSecretsClientOptions options, ILogger logger)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentNullException.ThrowIfNull(logger);

            _options = options;
            // The tags are fixed here, so log entries from the overload with an explicit path and
            // mount still carry the configured Path and Mount.
            _logger = logger.ForContext("Path", _options.Path).ForContext("Mount", _options.Mount);

            var token = new TokenAuthMethodInfo(_options.Token);
            var vaultClientSettings = new VaultClientSettings(_options.Url, token);
            _vaultClient = new VaultClient(vaultClientSettings);
        }

        /// <summary>
        /// Each call performs a fresh read of the full secret, and nothing is cached between calls.
        /// </summary>
        public async Task<string> GetSecret(string secretName, string mountPoint, string path)
        {
            try
            {
                var secrets = await _vaultClient.V1.Secrets.KeyValue.V2.ReadSecretAsync(path, mountPoint: mountPoint);
                if (secrets is null)
                {
                    _logger.Error($"[{nameof(VaultSecretsClient)}.{nameof(GetSecret)}] Vault failed to return any secrets for specified path and mount");
                    return null;
                }

                // An absent key and a key present with a null value both return null, so callers
                // cannot tell these cases apart.
                if (secrets.Data.Data.TryGetValue(secretName, out var secret) is false)
                {
                    _logger.Error("[VaultSecretsClient.GetSecret] Secret {SecretName} does not exist", secretName);
                    return null;
                }

                if (secret is null)
                {
                    _logger.Error("[VaultSecretsClient.GetSecret] Secret {SecretName} does not exist", secretName);
                    return null;
                }

                // Values are held as objects, so non-string values come back in their ToString
                // form.
                return secret.ToString();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[VaultSecretsClient.GetSecret] Error getting secret {SecretName}", secretName);
                return null;
            }
        }

        /// <summary>
        /// Reads from the options' Path and Mount. Unlike the other overload, it logs
        /// VaultApiException at Fatal level and all other exceptions at Error.
        /// </summary>
        public async Task<string> GetSecret(string secretName)
        {
            try
            {
                var secrets = await _vaultClient.V1.Secrets.KeyValue.V2.ReadSecretAsync(_options.Path, mountPoint: _options.Mount);
                if (secrets is null)
                {
                    _logger.Error($"[{nameof(VaultSecretsClient)}.{nameof(GetSecret)}] Vault failed to return any secrets for specified path and mount");
                    return null;
                }

                if (secrets.Data.Data.TryGetValue(secretName, out var secret) is false)
                {
                    _logger.Error("[VaultSecretsClient.GetSecret] Secret {SecretName} does not exist", secretName);
                    return null;
                }

                if (secret is null)
                {
                    _logger.Error("[VaultSecretsClient.GetSecret] Secret {SecretName} does not exist", secretName);
                    return null;
                }

                return secret.ToString();
            }
            catch (VaultSharp.Core.VaultApiException ex)
            {
                _logger.Fatal(ex, $"[{nameof(VaultSecretsClient)}.{nameof(GetSecret)}] Vault API Error");
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[VaultSecretsClient.GetSecret] Error getting secret {SecretName}", secretName);
                return null;
            }
        }
    }
}
