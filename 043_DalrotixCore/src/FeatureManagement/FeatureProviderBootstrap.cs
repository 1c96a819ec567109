/*
 * Installs one OpenFeature provider for the "product" domain the first time EnsureInitializedAsync
 * runs, and caches the resulting task so later callers await the same install.
 * ConfigureRemoteProvider stores a factory under the same lock, and that factory only matters if
 * it is set before that first call. ComposeProvider uses the factory when there is one. Otherwise
 * it builds an HTTP stack with a cache from the platform config, or falls back to the nested
 * always-off provider.
 */
using OpenFeature;
using OpenFeature.Constant;
using OpenFeature.Model;
using Serilog;
using Dalrotix.Common.Networking.Tls;
using Dalrotix.FeatureFlags.Client;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog.Extensions.Logging;

namespace Dalrotix.Core.FeatureManagement;

/// <summary>
/// Owns the OpenFeature provider lifecycle. The remote provider replaces the always-off default before
/// the first flag read, serialised so concurrent first readers don't race the install; a bootstrap
/// misconfiguration logs loudly and the product flags off.
/// </summary>
internal static class FeatureProviderBootstrap
{
    /// <summary>
    /// The provider is registered under this domain name, not as the global default provider.
    /// </summary>
    internal const string Domain = "product";

    /// <summary>
    /// These values go into FeatureFlagsOptions as CacheTtl (30 s), StaleTtl (24 h) and HttpTimeout
    /// (2 s per attempt).
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StaleTtl = TimeSpan.FromHours(24);
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Serialises writes to both _initialization and _remoteProviderFactory; EnterScope releases
    /// the lock when the using block ends.
    /// </summary>
    private static readonly System.Threading.Lock InitLock = new();
    private static Task? _initialization;
    private static Func<FeatureProvider>? _remoteProviderFactory;

    internal static void ConfigureRemoteProvider(Func<FeatureProvider> factory)
    {
        using (InitLock.EnterScope())
        {
            if (_initialization != null)
            {
                // The factory is still stored, but the provider that was already composed is not
                // replaced.
                Log.Warning("ConfigureRemoteProvider called after the provider was already initialised; the remote provider will not take effect this run");
            }

            _remoteProviderFactory = factory;
        }
    }

    public static Task EnsureInitializedAsync()
    {
        // _initialization is only ever assigned once, through ??=, so a lock-free read that finds
        // it set can return it directly.
        var existing = _initialization;
        if (existing != null)
        {
            return existing;
        }

        using (InitLock.EnterScope())
        {
            // Checked again under the lock so that two concurrent first callers start only one
            // install. A task that faults stays cached and is returned to every later caller.
            return _initialization ??= InitializeAsync();
        }
    }

    private static Task InitializeAsync()
    {
        // Runs synchronously inside EnsureInitializedAsync's lock, so a concurrent Configure
        // cannot swap the factory halfway through.
        var provider = ComposeProvider(_remoteProviderFactory);
        return global::OpenFeature.Api.Instance.SetProviderAsync(Domain, provider);
    }

    //  Collaborator-provided override wins; otherwise the platform stack from DalrotixConfig, falling
    //  back to disabled and off when config is absent or invalid.
    internal static FeatureProvider ComposeProvider(Func<FeatureProvider>? remoteProviderFactory)
    {
        if (remoteProviderFactory != null)
        {
            // If the factory throws, the exception escapes before the ??= assignment, which leaves
            // _initialization null, so the next EnsureInitializedAsync call tries again.
            return remoteProviderFactory();
        }

        var (baseUrl, clientSecret, environment) = TryReadPlatformSettings();
        return ComposePlatformProvider(baseUrl, clientSecret, environment: environment);
    }

    //  Handler parameter is the test seam for the composition; null environment derives from BaseAddress.
    internal static FeatureProvider ComposePlatformProvider(
        string? baseUrl,
        string? clientSecret,
        HttpMessageHandler? handler = null,
        string? environment = null)
    {
        //  Either half missing means every flag resolves off, by design.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(clientSecret))
        {
            return AlwaysOffFeatureProvider.Instance;
        }

        // TryValidate also produces the parsed Uri used as BaseAddress. Input that fails
        // validation logs a warning and falls back to always-off.
        if (!FeatureFlagProviderStack.TryValidate(baseUrl, clientSecret, out var baseAddress))
        {
            Log.Warning("FeatureFlagsApiBaseUrl is not a well-formed absolute http(s) URI; every feature flag resolves off");
            return AlwaysOffFeatureProvider.Instance;
        }

        // A handler passed in stays the caller's to dispose; only the internally created
        // SocketsHttpHandler is disposed along with the client.
        var http = new HttpClient(
            handler ?? MacOsTlsBackend.PinToSecureTransport(new SocketsHttpHandler()),
            disposeHandler: handler == null)
        {
            // HttpClient's own timeout is infinite, so it does not cut across the per-attempt
            // HttpTimeout given to the options.
            BaseAddress = baseAddress,
            Timeout = Timeout.InfiniteTimeSpan,
        };

        var loggerFactory = new SerilogLoggerFactory(Log.Logger);
        var options = new FeatureFlagsOptions
        {
            ClientSecret = clientSecret,
            CacheTtl = CacheTtl,
            StaleTtl = StaleTtl,
            HttpTimeout = AttemptTimeout,
        };

        var cache = new MemoryCache(new MemoryCacheOptions());
        return FeatureFlagProviderStack.Build(http, options, cache, loggerFactory: loggerFactory, environment: environment);
    }

    private static (string? BaseUrl, string? ClientSecret, string? Environment) TryReadPlatformSettings()
    {
        try
        {
            // Any exception while reading the config is logged only at Debug level and becomes
            // three nulls, which ComposePlatformProvider maps to always-off.
            var config = StaticServiceProvider.Common.DalrotixConfig;
            return (config.FeatureFlagsApiBaseUrl, config.FeatureFlagsApiClientSecret, null);
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "Configuration unavailable; every feature flag resolves off");
            return (null, null, null);
        }
    }

    /// <summary>
    /// The private constructor leaves Instance as the only instance. Every resolve method returns
    /// the caller's own default with no error and reason DEFAULT; for example, a flag read with
    /// default false stays false.
    /// </summary>
    internal sealed class AlwaysOffFeatureProvider : FeatureProvider
    {
        internal static readonly AlwaysOffFeatureProvider Instance = new();

        private AlwaysOffFeatureProvider() { }

        public override Metadata GetMetadata() => new("AlwaysOffFeatureProvider");

        public override Task<ResolutionDetails<bool>> ResolveBooleanValueAsync(string flagKey, bool defaultValue, global::OpenFeature.Model.EvaluationContext? context = null, CancellationToken cancellationToken = default)
            => Task.FromResult(Default(flagKey, defaultValue));

        public override Task<ResolutionDetails<string>> ResolveStringValueAsync(string flagKey, string defaultValue, global::OpenFeature.Model.EvaluationContext? context = null, CancellationToken cancellationToken = default)
            => Task.FromResult(Default(flagKey, defaultValue));

        public override Task<ResolutionDetails<int>> ResolveIntegerValueAsync(string flagKey, int defaultValue, global::OpenFeature.Model.EvaluationContext? context = null, CancellationToken cancellationToken = default)
            => Task.FromResult(Default(flagKey, defaultValue));

        public override Task<ResolutionDetails<double>> ResolveDoubleValueAsync(string flagKey, double defaultValue, global::OpenFeature.Model.EvaluationContext? context = null, CancellationToken cancellationToken = default)
            => Task.FromResult(Default(flagKey, defaultValue));

        public override Task<ResolutionDetails<Value>> ResolveStructureValueAsync(string flagKey, Value defaultValue, global::OpenFeature.Model.EvaluationContext? context = null, CancellationToken cancellationToken = default)
            => Task.FromResult(Default(flagKey, defaultValue));

        private static ResolutionDetails<T> Default<T>(string flagKey, T defaultValue)
            => new(flagKey, defaultValue, ErrorType.None, "DEFAULT");
    }
}
