namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Request headers used to carry authentication material across Dalrotix's
/// own internal boundaries.
/// </summary>
public static class AuthRequestHeaders
{
    /// <summary>
    /// Header carrying the trusted relay proof.
    /// </summary>
    public const string TrustedRelayProof = "X-Dalrotix-Relay";
}
