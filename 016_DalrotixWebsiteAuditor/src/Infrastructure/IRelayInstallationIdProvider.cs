namespace Dalrotix.WebsiteAuditor.Infrastructure
{
    /// <summary>
    /// Provides the installation identifier.
    /// </summary>
    public interface IRelayInstallationIdProvider
    {
        /// <summary>
        /// Returns the identifier for this installation.
        /// </summary>
        string GetRelayInstallationId();
    }
}
