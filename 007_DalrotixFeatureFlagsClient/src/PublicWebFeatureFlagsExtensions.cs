using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>The public surface's policy alternative to a grant-based <c>ISurfacePolicy</c> — shape public/secured by the policy, not by adding one.</summary>
public static class PublicWebFeatureFlagsExtensions
{
    /// <summary>
    /// A domain with no grant-based policy (e.g. a marketing surface) applies the public flag serving shape: the domain's
    /// <see cref="AnonymousFlagContextProvider"/> plus the <c>PublicSafeFeatureProvider</c> allowlist decorator, the allowlist read from the
    /// domain's <c>FeatureFlags:Domains:&lt;key&gt;:PublicFlagAllowlist</c> entry. Returns the builder for chaining, e.g.
    /// <c>services.AddFeatureFlags("public-web").AsPublicWebSurface()</c>.
    /// </summary>
    public static FeatureFlagsBuilder AsPublicWebSurface(this FeatureFlagsBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);

        // The allowlist comes from the builder's own domain options entry. It is resolved once,
        // when the decorator runs.
        return builder.WithContextProvider<AnonymousFlagContextProvider>().WithProviderDecorator(
            (sp, inner) => new PublicSafeFeatureProvider(inner,
                sp.GetRequiredService<IOptionsMonitor<FeatureFlagsOptions>>().Get(builder.Domain).PublicFlagAllowlist));
    }
}
