/*
 * Checks the append-only frontier scheduler feature flag by passing its key, the caller's context
 * and the token to the shared flag service.
 */
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.Core.FeatureManagement;

namespace Dalrotix.Core.Crawler.Frontier;

public static class FrontierSchedulerFeature
{
    public const string FlagKey = "append-only-frontier-scheduler";

    public static Task<bool> IsEnabledAsync(FeatureEvaluationContext context, CancellationToken cancellationToken = default)
        => FeatureFlagService.IsEnabledAsync(FlagKey, context, cancellationToken);
}
