using Dalrotix.Core.Http;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.WebsiteAuditor.Social;
/// <summary>
/// Scope and worker policy shared by social image requests.
/// </summary>
/// <param name="IsInScope">Project-relative scope test.</param>
/// <param name="RequestExternal">True when out-of-scope images may be requested.</param>
/// <param name="MaxParallelRequests">Maximum social requests in flight.</param>
/// <param name="RateGate">Optional shared URLs-per-second reservation controller.</param>
public sealed record SocialImageRequestPolicy(
    Func<Uri, bool> IsInScope,
    bool RequestExternal,
    int MaxParallelRequests,
    RequestRateGate? RateGate = null)
{
    /// <summary>
    /// Builds the policy using the exact configured concurrent and rate cap.
    /// In-memory config always has at least one worker, so a worker-facing
    /// zero is a defensive lower bound rather than a semantic unlimited value.
    /// </summary>
    public static SocialImageRequestPolicy For(
        IWebsiteAuditorConfiguration configuration,
        CrawlCredentialScope scope,
        TimeProvider? clock = null,
        Func<DateTimeOffset, CancellationToken, bool>? waitUntil = null)
    {
        // A rate gate is created only when the limit is enabled and positive. Otherwise requests
        // are not paced.
        var gate = configuration.LimitUrlsPerSecond && configuration.MaxUrlsPerSecondCount > 0
            ? new RequestRateGate(configuration.MaxUrlsPerSecondCount, clock, waitUntil)
            : null;
        return new(
            scope.IsInScope,
            configuration.ExternalUrls,
            Math.Max(1, configuration.MaxConcurrentThreadCount),
            gate);
    }

    /// <summary>
    /// True when this image should enter the shared HTTP queue.
    /// </summary>
    public bool ShouldRequest(Uri uri)
        => RequestExternal || IsInScope(uri);
}
