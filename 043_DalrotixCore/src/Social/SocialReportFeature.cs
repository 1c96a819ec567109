/*
 * Reports whether the "social-report" flag is on for a context by passing that fixed key to the
 * feature flag service.
 */
using Dalrotix.Core.FeatureManagement;

namespace Dalrotix.Core.Social;

public static class SocialReportFeature
{
    public const string FlagKey = "social-report";

    public static Task<bool> IsEnabledAsync(
        FeatureEvaluationContext context,
        CancellationToken cancellationToken = default)
    {
        return FeatureFlagService.IsEnabledAsync(FlagKey, context, cancellationToken);
    }
}
