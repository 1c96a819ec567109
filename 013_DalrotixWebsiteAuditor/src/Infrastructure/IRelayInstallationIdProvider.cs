/*
 * Contract returning a relay installation identifier as a plain string.
 */
namespace Dalrotix.WebsiteAuditor.Infrastructure;

public interface IRelayInstallationIdProvider
{
    string GetRelayInstallationId();
}
