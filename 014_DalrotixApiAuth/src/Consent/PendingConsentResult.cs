namespace Dalrotix.Api.Auth.Consent;

/// <summary>
/// Outcome of reading the status of a pending consent token.
/// </summary>
public enum PendingConsentResult
{
    Pending = 0,
    Approved = 1,
    Denied = 2,
    /// <summary>
    /// Expired has no ConsentStatus counterpart; ReadStatus returns it when a token does not
    /// resolve.
    /// </summary>
    Expired = 3
}
