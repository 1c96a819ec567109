/*
 * Vault settings bound from configuration; the factory overwrites Mount and Path after binding.
 */
namespace Dalrotix.Secrets
{
    public sealed class VaultSecretsClientOptions
    {
        public string Url { get; set; }
        public string Token { get; set; }
        public string Path { get; set; }
        public string Mount { get; set; }
    }
}
