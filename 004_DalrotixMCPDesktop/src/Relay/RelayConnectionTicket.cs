namespace Dalrotix.MCP.Desktop.Relay;

/// <summary>
/// The bearer token plus the RelayInstallationId from the relay token exchange (the two always
/// arrive together within one successful response).
/// </summary>
/// <param name="Token">The bearer token.</param>
/// <param name="RelayInstallationId">The relay enrollment label. <see cref="DalrotixBackend.FetchRelayTokenAsync"/>
/// only ever constructs this with a value that passed <see cref="IsRelayInstallationId"/>
/// (a malformed id there becomes <c>TransientFailure</c>, not a ticket).</param>
public sealed record RelayConnectionTicket(string Token, string RelayInstallationId)
{
    /// <summary>
    /// Length of the relay enrollment label: 128 bits as lowercase hex.
    /// </summary>
    public const int RelayInstallationIdLength = 32;

    /// <summary>
    /// True when <paramref name="value"/> is exactly <see cref="RelayInstallationIdLength"/>
    /// lowercase hex characters.
    /// </summary>
    public static bool IsRelayInstallationId(string? value) =>
        value is not null
        && value.Length == RelayInstallationIdLength
        && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
