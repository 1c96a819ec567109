/*
 * Credentials and organisation for the token request and secrets URL, all required.
 */
namespace Dalrotix.Secrets.HcpVaultSecrets;

public sealed class HcpVaultSecretsClientOptions
{
    public required string ClientId { get; set; }
    public required string ClientSecret { get; set; }
    public required string Organisation { get; set; }
}
