namespace Dalrotix.Core.Security;

/// <summary>
/// Applies Dalrotix's Rebex license.
/// </summary>
public static class RebexLicensing
{
    /// <summary>
    /// Applies the Rebex license to this process.
    /// </summary>
    /// <remarks>
    /// The assignment is skipped when the key already is what it would set, because assigning <c>Rebex.Licensing.Key</c> runs Rebex'
    /// license validation and resets its process wide license state.
    /// </remarks>
    public static void EnsureApplied()
    {
        // Ordinal comparison, so any difference in case or characters counts as a different key
        // and triggers the assignment.
        if (!string.Equals(Rebex.Licensing.Key, RebexLicenseStrings.Key, StringComparison.Ordinal))
        {
            Rebex.Licensing.Key = RebexLicenseStrings.Key;
        }
    }
}
