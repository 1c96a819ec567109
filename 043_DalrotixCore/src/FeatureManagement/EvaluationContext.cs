/*
 * Groups nullable user, cloud license, license type and app version values; none is required.
 */
namespace Dalrotix.Core.FeatureManagement
{
    public sealed class EvaluationContext
    {
        public string? UserId { get; set; }
        public string? CloudLicenseUuid { get; set; }
        public string? LicenseType { get; set; }
        public string? AppVersion { get; set; }
    }
}
