namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// API-key purpose: general API key or webhook signing secret.
/// </summary>
public enum ApiKeyType
{
    Api,
    /// <summary>
    /// A webhook signing secret shares the key store with general API keys.
    /// </summary>
    Webhook
}
