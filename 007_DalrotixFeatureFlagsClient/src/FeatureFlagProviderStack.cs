using System.Net.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using OpenFeature;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// Composes the provider chain for one domain — caching outermost, optionally behind a fallback. Shared between the
/// DI registration (<see cref="FeatureFlagsBuilder"/>) and an embedding (or SDK decoupling) test, which must compose the chain against an in-process
/// <c>httptest</c> registry — so asserting the chain matches production's.
/// </summary>
public static class FeatureFlagProviderStack
{
    public static FeatureProvider Build(HttpClient httpClient, FeatureFlagsOptions options, IMemoryCache cache,
        FeatureProvider? fallback = null, ILoggerFactory? loggerFactory = null, string? environment = null,
        bool honourContextEnvironment = false)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(cache);

        // Caching wraps the remote provider directly, so the fallback below only sees calls the
        // cache could not answer. A null secret becomes an empty string rather than failing
        // construction.
        FeatureProvider remote = new CachingFeatureProvider(
            new FeatureFlagProvider(httpClient, options.ClientSecret ?? string.Empty, loggerFactory?.CreateLogger<FeatureFlagProvider>(),
                options.HttpTimeout, environment, honourContextEnvironment),
            cache, options.CacheTtl, options.StaleTtl, loggerFactory?.CreateLogger<CachingFeatureProvider>());

        // With no fallback the cached remote chain is returned unwrapped; otherwise the fallback
        // is the outermost layer of this chain.
        return fallback is null
            ? remote
            : new FallbackFeatureProvider(remote, fallback, loggerFactory?.CreateLogger<FallbackFeatureProvider>());
    }

    /// <summary>Is <paramref name="baseUrl"/> a usable ProperTea endpoint? Non-empty secret, absolute URI over http(s).</summary>
    public static bool TryValidate(string? baseUrl, string? clientSecret, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Uri? baseUri)
    {
        baseUri = null;
        // Both a base URL and a secret are required; whitespace-only counts as missing.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(clientSecret))
        {
            return false;
        }

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return false; // a relative or absent BaseUrl lands here (never throws)
        }

        // Only http and https pass; other absolute schemes such as file are rejected. The
        // comparison is ordinal because Uri lower-cases the scheme.
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal)
            && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal))
        {
            return false;
        }

        // BaseUri is set only on success, so callers see null on every false return.
        baseUri = uri;
        return true;
    }
}
