using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using OpenFeature;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>Per-domain wiring returned by <c>AddFeatureFlags</c> / <c>AddFeatureFlagsAccessor</c>; chains further configuration.</summary>
public sealed class FeatureFlagsBuilder
{
    private readonly IServiceCollection _services;
    private readonly bool _accessorOnly;

    /// <summary>
    /// An accessor-only builder refuses every provider-shaping option, since the providers belong
    /// to the module that called AddFeatureFlags.
    /// </summary>
    internal FeatureFlagsBuilder(IServiceCollection services, string domain, bool accessorOnly = false)
    {
        _services = services;
        _accessorOnly = accessorOnly;
        Domain = domain;
    }

    /// <summary>The OpenFeature domain this builder configures.</summary>
    public string Domain { get; }

    internal Func<IServiceProvider, FeatureProvider>? FallbackFactory { get; private set; }

    internal Func<IServiceProvider, FeatureProvider, FeatureProvider>? ProviderDecorator { get; private set; }

    internal string? Environment { get; private set; }

    internal bool HonourContextEnvironment { get; private set; }

    /// <summary>
    /// Pins the registration to a fixed ProperTea environment, sent on every request to this domain — a production host sets its
    /// <c>Environment</c> and never reads flags targeted elsewhere, so its effective evaluation context is the value returned here. Unset
    /// (the default) keeps the consuming property's own <c>Environment</c> key.
    /// </summary>
    public FeatureFlagsBuilder WithEnvironment(string environment)
    {
        if (_accessorOnly)
        {
            // This throws at registration time instead of silently ignoring a setting that would
            // never take effect.
            throw new InvalidOperationException($"WithEnvironment is not supported by AddFeatureFlagsAccessor for domain '{Domain}': providers are owned by the module that calls AddFeatureFlags.");
        }

        Environment = environment;
        return this;
    }

    /// <summary>
    /// The non-production switch to honour the evaluation context's own environment over the pinned one, targeted via the client's
    /// <c>Environment</c> parameter — set on a dev/QA registration only, and not in production. No-op until a pinned
    /// environment is configured.
    /// </summary>
    public FeatureFlagsBuilder AllowContextEnvironment()
    {
        if (_accessorOnly)
        {
            throw new InvalidOperationException($"AllowContextEnvironment is not supported by AddFeatureFlagsAccessor for domain '{Domain}': providers are owned by the module that calls AddFeatureFlags.");
        }

        // This has no effect unless WithEnvironment has also been set.
        HonourContextEnvironment = true;
        return this;
    }

    /// <summary>
    /// Fallback provider factory — composed <em>below</em> the cache, so last-known-good serving is the round-trip-free path. On a miss
    /// past the stale horizon the fallback evaluates in place of a first-call literal default, scoped to the registration's service
    /// lifetime (use an embedding reference-file provider or a public static model).
    /// </summary>
    public FeatureFlagsBuilder WithFallback(Func<IServiceProvider, FeatureProvider> factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        if (_accessorOnly)
        {
            throw new InvalidOperationException($"WithFallback is not supported by AddFeatureFlagsAccessor for domain '{Domain}': providers are owned by the module that calls AddFeatureFlags.");
        }

        // A later call replaces the earlier factory; only one fallback is kept per domain.
        FallbackFactory = factory;
        return this;
    }

    /// <summary>
    /// Apply a cross-cutting decorator to the registered provider chain, e.g. the public surface's <c>PublicSafeFeatureProvider</c>
    /// allowlist wrapper. Invoked with the root service provider once per registration; the decorator's result becomes the provider
    /// bound on OpenFeature startup. Chains outside the cache (and outside any <see cref="WithFallback"/>), so every platform read is gated.
    /// </summary>
    public FeatureFlagsBuilder WithProviderDecorator(Func<IServiceProvider, FeatureProvider, FeatureProvider> decorate)
    {
        ArgumentNullException.ThrowIfNull(decorate);
        if (_accessorOnly)
        {
            throw new InvalidOperationException($"WithProviderDecorator is not supported by AddFeatureFlagsAccessor for domain '{Domain}': providers are owned by the module that calls AddFeatureFlags.");
        }

        // Only one decorator is kept; a second call replaces the first, including one set by
        // AsPublicWebSurface.
        ProviderDecorator = decorate;
        return this;
    }

    /// <summary>Override this domain's context strategy (replaces the registered <c>IFlagContextProvider</c>).</summary>
    public FeatureFlagsBuilder WithContextProvider<T>() where T : class, IFlagContextProvider
    {
        // TryAdd leaves an existing keyed registration in place, so the first provider registered
        // for the domain wins and later calls have no effect.
        _services.TryAddKeyedSingleton<IFlagContextProvider, T>(Domain);
        return this;
    }
}
