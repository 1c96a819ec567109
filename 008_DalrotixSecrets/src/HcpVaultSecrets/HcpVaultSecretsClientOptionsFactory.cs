/*
 * An empty class: it declares no members, state or behaviour.
 */
namespace Dalrotix.Secrets.HcpVaultSecrets;

public class HcpVaultSecretsClientOptionsFactory
{
}
