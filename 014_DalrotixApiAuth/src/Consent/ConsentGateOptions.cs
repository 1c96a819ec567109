namespace Dalrotix.Api.Auth.Consent;

/// <summary>
/// Deployment-wide switches for the first-use consent gate. Off by default.
/// </summary>
public sealed class ConsentGateOptions
{
    /// <summary>
    /// Denies clients registered through Dynamic Client Registration.
    /// </summary>
    public bool DenyDynamicClientRegistrationClients { get; init; }

    /// <summary>
    /// Master switch for the first-use consent prompt.
    /// </summary>
    public bool EnableFirstUseConsent { get; init; }
}
