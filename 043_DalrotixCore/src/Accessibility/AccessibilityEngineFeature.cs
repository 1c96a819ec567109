/*
 * Chooses the accessibility engine: the flag is read through FeatureFlagService, and EngineFor
 * maps an enabled flag to Chrome and a disabled one to Axe.
 */
using Dalrotix.Core.FeatureManagement;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Accessibility;

public static class AccessibilityEngineFeature
{
    public const string FlagKey = "chrome-accessibility-engine";

    public static Task<bool> IsEnabledAsync(FeatureEvaluationContext context, CancellationToken cancellationToken = default) =>
        FeatureFlagService.IsEnabledAsync(FlagKey, context, cancellationToken);

    public static AccessibilityEngine EngineFor(bool enabled) =>
        enabled ? AccessibilityEngine.Chrome : AccessibilityEngine.Axe;
}
