/*
 * Holds optional user and licence identifiers, each nullable and settable.
 */
namespace Dalrotix.Core.FeatureManagement;

public sealed class FeatureEvaluationContext
{
    public string? UserId { get; set; }

    public string? CloudLicenseUuid { get; set; }

    public string? LicenseType { get; set; }
}
