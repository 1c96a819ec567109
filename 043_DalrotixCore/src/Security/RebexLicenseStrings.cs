/*
 * Holds the Rebex license key string for use inside this assembly.
 */
#nullable enable

namespace Dalrotix.Core.Security;

internal static class RebexLicenseStrings
{
    /// <summary>Rebex license key.</summary>
    internal static readonly string Key = "<REBEX_LICENSE_KEY>";
}
