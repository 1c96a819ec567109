using Dalrotix.Api.Auth.Abstractions;

namespace Dalrotix.Api.Auth
{
    /// <summary>
    /// Fixed AccessTier resolver reporting the Pro tier with the API enabled. It never
    /// calls a cloud/server entitlement API.
    /// </summary>
    public sealed class CloudLicenseContext : ILicenseContext
    {
        public LicenseSnapshot GetCurrent()
        {
            // Always Pro with the API enabled, and SubjectId is left unset, so management subject
            // lookups fall back to the default id.
            return new LicenseSnapshot(
                Tier: AccessTier.Pro,
                ApiEnabled: true);
        }
    }
}
