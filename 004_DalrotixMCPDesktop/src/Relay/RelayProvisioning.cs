namespace Dalrotix.MCP.Desktop.Relay;

/// <summary>
/// The desktop MCP server's relay provisioning.
/// </summary>
/// <remarks>
/// No value here is a credential; none of them needs protecting at rest.
/// </remarks>
public sealed class RelayProvisioning
{
    /// <summary>Per-installation relay subdomain.</summary>
    public required string Subdomain { get; init; }

    /// <summary>Audience sent in the machine-to-machine token request.</summary>
    public required string OAuthAudience { get; init; }

    /// <summary>The <c>sub</c> claim the validation hop expects on the token.</summary>
    public required string ExpectedSubject { get; init; }
}
