using Dalrotix.MCP.Desktop.Relay;

namespace Dalrotix.WebsiteAuditor.Infrastructure;

/// <summary>
/// One enrollment snapshot for the Desktop relay: the relay credentials and the version they
/// belong to.
/// </summary>
public sealed record RelaySessionEnrollment(RelayLicenceCredentials? Credentials, long Version);
