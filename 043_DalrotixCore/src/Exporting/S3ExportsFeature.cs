using System;
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.Core.FeatureManagement;
using Dalrotix.License.Abstractions;

namespace Dalrotix.Core.Exporting;

/// <summary>
/// Resolves whether S3 audit exports are enabled for a given license or the cloud product.
/// </summary>
public static class S3ExportsFeature
{
    /// <summary>
    /// Feature flag key for S3 exports.
    /// </summary>
    public const string FlagKey = "s3-exports";

    /// <summary>
    /// Whether the S3 exports feature flag is on for the given evaluation context.
    /// </summary>
    public static Task<bool> IsEnabledAsync(FeatureEvaluationContext context, CancellationToken cancellationToken = default)
    {
        // Callers wanting the cloud and licence rules should use IsEnabledForHostAsync instead.
        return FeatureFlagService.IsEnabledAsync(FlagKey, context, cancellationToken);
    }

    /// <summary>
    /// Whether S3 exports may run on this host.
    /// Off unless running in the cloud; there the cloud license grant enables directly, otherwise <see cref="IsEnabledAsync"/> decides.
    /// </summary>
    public static Task<bool> IsEnabledForHostAsync(
        bool isCloud,
        bool cloudLicenseS3AuditExports,
        LicenseType licenseType,
        string cloudLicenseUuid,
        CancellationToken cancellationToken = default)
    {
        return IsEnabledForHostAsync(
            isCloud,
            cloudLicenseS3AuditExports,
            licenseType,
            cloudLicenseUuid,
            IsEnabledAsync,
            cancellationToken);
    }

    /// <summary>
    /// The flag resolver is injectable so the ordering below can be exercised without the real flag
    /// service.
    /// </summary>
    internal static async Task<bool> IsEnabledForHostAsync(
        bool isCloud,
        bool cloudLicenseS3AuditExports,
        LicenseType licenseType,
        string cloudLicenseUuid,
        Func<FeatureEvaluationContext, CancellationToken, Task<bool>> resolveFlag,
        CancellationToken cancellationToken = default)
    {
        // Off-cloud hosts are always disabled, even when the licence grant is set; the flag is not
        // consulted.
        if (isCloud == false)
        {
            return false;
        }

        // A cloud licence grant enables directly, skipping the flag lookup.
        if (cloudLicenseS3AuditExports)
        {
            return true;
        }

        // The flag is evaluated per licence type name and cloud licence id.
        var context = new FeatureEvaluationContext
        {
            LicenseType = licenseType.ToString(),
            CloudLicenseUuid = cloudLicenseUuid,
        };

        return await resolveFlag(context, cancellationToken).ConfigureAwait(false);
    }
}
