namespace Dalrotix.Api.Auth.Consent;

/// <summary>
/// Decision state of a pending consent.
/// </summary>
public enum ConsentStatus
{
    /// <summary>
    /// Pending is zero, so a default value of this enum means no decision yet.
    /// </summary>
    Pending = 0,
    Approved = 1,
    Denied = 2
}
