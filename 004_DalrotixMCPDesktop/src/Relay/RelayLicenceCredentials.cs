namespace Dalrotix.MCP.Desktop.Relay;

/// <summary>
/// The licence and installation fields the relay-token exchange needs.
/// </summary>
public sealed record RelayLicenceCredentials(
    string RelayInstallationId,
    string MachineId,
    int UserId,
    int SubscriptionLicenseId,
    string MachineName,
    string InstallationCredential);
