namespace Dalrotix.Api.Auth.Abstractions;

/// <summary>
/// Read-only current-user licence projection for API/MCP tiering.
/// </summary>
public interface ILicenseContext
{
    /// <summary>
    /// Returns a snapshot, so a caller sees the licence as it stood at that call.
    /// </summary>
    LicenseSnapshot GetCurrent();
}
