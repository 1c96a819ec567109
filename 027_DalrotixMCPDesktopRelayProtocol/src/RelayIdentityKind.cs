/*
 * Lists the two relay identity kinds, each with a fixed numeric value.
 */
namespace Dalrotix.MCP.Desktop.Relay.Protocol;

/// <summary>
/// Members start at 1, so the default value 0 names neither kind.
/// </summary>
public enum RelayIdentityKind
{
    LegacyMachine = 1,
    RelayInstallation = 2
}
