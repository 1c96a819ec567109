using Dalrotix.Common.Configuration;

namespace Dalrotix.MCP.Desktop.Relay;

/// <summary>
/// Assembles a <see cref="RelayProvisioning"/> from the enrolled installation's relay
/// enrollment id plus the <see cref="BackendEnvironment"/> constants.
/// </summary>
public static class RelayProvisioningFactory
{
    /// <summary>
    /// Produces the per-installation relay identity from
    /// <paramref name="relayInstallationId"/>.
    /// </summary>
    /// <param name="relayInstallationId">The desktop relay enrollment id. Must
    /// pass <see cref="RelayConnectionTicket.IsRelayInstallationId"/>.</param>
    /// <param name="logger">Serilog logger for the decision log (never a secret value).</param>
    /// <returns>A populated provisioning object, or
    /// <see langword="null"/> when <paramref name="relayInstallationId"/> is not a valid
    /// relay enrollment label.</returns>
    public static RelayProvisioning? Create(string relayInstallationId, Serilog.ILogger logger)
    {
        // The logger is required even on the rejection path, because the withheld-provisioning
        // decision is always logged.
        ArgumentNullException.ThrowIfNull(logger);

        // Only a 32-character lowercase hex id gets through, so the subdomain and subject derived
        // below can never carry dots, uppercase or other host-unsafe characters.
        if (!RelayConnectionTicket.IsRelayInstallationId(relayInstallationId))
        {
            logger.Information("No valid relay enrollment; relay provisioning withheld");
            return null;
        }

        logger.Information(
            "MCP relay provisioned for installation {RelayInstallationId}",
            relayInstallationId);

        // The same enrollment id serves as both the relay subdomain and the expected token
        // subject, so the host a request arrives on and the token it carries name the same
        // installation.
        return new RelayProvisioning
        {
            Subdomain = relayInstallationId,
            OAuthAudience = BackendEnvironment.McpAudience,
            ExpectedSubject = relayInstallationId,
        };
    }
}
