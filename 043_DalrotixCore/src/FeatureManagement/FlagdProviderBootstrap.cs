using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using Json.Logic;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using OpenFeature;
using OpenFeature.Model;
using OpenFeature.Providers.Memory;
using Serilog.Extensions.Logging;
using Dalrotix.Common.Networking.Tls;
using Dalrotix.FeatureFlags.Client;
using Flag = OpenFeature.Providers.Memory.Flag;

namespace Dalrotix.Core.FeatureManagement;

/// <summary>
/// Composes and registers the OpenFeature provider for the product domain: an embedded <see cref="InMemoryProvider"/> baseline with the
/// remote feature-flag API layered above it where the API is configured.
/// </summary>
/// <remarks>
/// Without a configured API base URL and client secret, only the embedded provider's flags are served. Registration happens
/// in <see cref="EnsureInitializedAsync"/>.
/// </remarks>
internal static class FlagdProviderBootstrap
{
    internal const string Domain = "product";

    private const string FlagResourceName = "Dalrotix.Core.FeatureManagement.flags.flagd.json";
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StaleTtl = TimeSpan.FromHours(24);
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(2);

    // Single-flight guard so SetProviderAsync runs only once.
    private static readonly Lock InitLock = new();
    private static Task? _initialization;

    // Optional whole-provider override for the remote layer (tests, or hosts that supply their own provider). Set before first use.
    private static Func<FeatureProvider>? _remoteProviderFactory;

    internal static void ConfigureRemoteProvider(Func<FeatureProvider> factory)
    {
        using var scope = InitLock.EnterScope();

        // The factory is still stored even after initialisation; the warning is the only signal
        // that it will not be used.
        if (_initialization is not null)
        {
            Serilog.Log.Warning(
                "ConfigureRemoteProvider called after the provider was already initialised; the remote provider will not take effect this run");
        }

        _remoteProviderFactory = factory;
    }

    /// <summary>
    /// Registers the composed provider on <see cref="Domain"/> with the shared OpenFeature instance. Idempotent; evaluation sites
    /// await this before evaluating.
    /// </summary>
    public static Task EnsureInitializedAsync()
    {
        // Fast path reads the cached task without taking the lock; once set, _initialization is
        // never replaced, so every caller awaits the same registration.
        var ready = _initialization;
        if (ready is not null)
        {
            return ready;
        }

        using var scope = InitLock.EnterScope();
        // Re-checked under the lock so concurrent first callers start InitializeAsync only once; a
        // faulted task stays cached and is returned to later callers too.
        return _initialization ??= InitializeAsync();
    }

    private static Task InitializeAsync()
    {
        var embedded = BuildEmbeddedProvider();
        // Reads _remoteProviderFactory at first initialisation only, so a factory configured
        // afterwards is stored but ignored for this run.
        var provider = ComposeProvider(embedded, _remoteProviderFactory);
        return Api.Instance.SetProviderAsync(Domain, provider);
    }

    internal static FeatureProvider ComposeProvider(InMemoryProvider embedded, Func<FeatureProvider>? remoteProviderFactory)
    {
        if (remoteProviderFactory is null)
        {
            var (baseUrl, clientSecret, environment) = TryReadPlatformSettings();
            return ComposeProvider(embedded, baseUrl, clientSecret, environment: environment);
        }

        // A custom remote provider bypasses platform settings entirely and is wrapped so the
        // embedded flags answer when it fails.
        var remote = remoteProviderFactory();
        var loggerFactory = new SerilogLoggerFactory(Serilog.Log.Logger, dispose: false);
        return new FallbackFeatureProvider(remote, embedded, loggerFactory.CreateLogger<FallbackFeatureProvider>());
    }

    internal static InMemoryProvider BuildEmbeddedProvider()
    {
        var flags = BuildFlags(ReadEmbeddedConfiguration());
        return new InMemoryProvider(flags);
    }

    /// <summary>
    /// Layers the remote provider stack above the embedded baseline when the API is configured; otherwise returns the embedded
    /// provider alone. A supplied <paramref name="handler"/> is used as-is and is not disposed with the client.
    /// </summary>
    internal static FeatureProvider ComposeProvider(
        InMemoryProvider embedded,
        string? baseUrl,
        string? clientSecret,
        HttpMessageHandler? handler = null,
        string? environment = null)
    {
        // Both settings are required; a missing or whitespace-only URL or secret quietly means
        // embedded-only, with no warning.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(clientSecret))
        {
            return embedded;
        }

        if (!FeatureFlagProviderStack.TryValidate(baseUrl, clientSecret, out var baseUri))
        {
            Serilog.Log.Warning("FeatureFlagsApiBaseUrl is not a well-formed absolute http(s) URI; using embedded feature flags only");
            return embedded;
        }

        // A caller-supplied handler is used verbatim and never disposed here.
        var httpClient = new HttpClient(handler ?? MacOsTlsBackend.PinToSecureTransport(new SocketsHttpHandler()), disposeHandler: handler is null)
        {
            BaseAddress = baseUri,
            Timeout = Timeout.InfiniteTimeSpan,
        };

        var loggerFactory = new SerilogLoggerFactory(Serilog.Log.Logger, dispose: false);
        var options = new FeatureFlagsOptions
        {
            ClientSecret = clientSecret,
            CacheTtl = CacheTtl,
            StaleTtl = StaleTtl,
            HttpTimeout = AttemptTimeout,
        };

        // A fresh cache per composition, so flag values are not shared between providers built by
        // separate calls.
        var cache = new MemoryCache(new MemoryCacheOptions());

        return FeatureFlagProviderStack.Build(httpClient, options, cache, embedded, loggerFactory, environment);
    }

    private static (string? BaseUrl, string? ClientSecret, string? Environment) TryReadPlatformSettings()
    {
        try
        {
            // Any failure reading configuration, such as services not yet available, degrades to
            // embedded flags instead of failing initialisation.
            var config = StaticServiceProvider.Common.DalrotixConfig;
            return (config.FeatureFlagsApiBaseUrl, config.FeatureFlagsApiClientSecret, Environment: null);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Configuration unavailable; using embedded feature flags only");
            return (null, null, null);
        }
    }

    private static Dictionary<string, Flag> BuildFlags(string json)
    {
        var flags = new Dictionary<string, Flag>(StringComparer.Ordinal);
        var root = JsonNode.Parse(json) as JsonObject;
        // Unparseable structure without a "flags" object yields no flags; malformed JSON text
        // itself still throws from JsonNode.Parse.
        if (root is not { } flagsNode || flagsNode["flags"] is not JsonObject flagsObject)
        {
            return flags;
        }

        foreach (var (name, flagNode) in flagsObject)
        {
            if (flagNode is not JsonObject definition)
            {
                continue;
            }

            var variants = ParseBooleanVariants(definition["variants"] as JsonObject);
            // Without "defaultVariant" the first boolean variant is used; First throws if the flag
            // declares no boolean variants.
            var defaultVariant = definition["defaultVariant"]?.GetValue<string>() ?? variants.Keys.First();
            // Any state other than exactly "ENABLED", including a missing one, marks the flag
            // disabled.
            var disabled = !string.Equals(definition["state"]?.GetValue<string>(), "ENABLED", StringComparison.Ordinal);

            // Cloned so the evaluator holds its own node, detached from the parsed document tree.
            var targeting = definition["targeting"]?.DeepClone();
            var evaluator = BuildEvaluator(targeting, variants, defaultVariant);

            flags[name] = new Flag<bool>(variants, defaultVariant, evaluator, (ImmutableMetadata?)null, disabled);
        }

        return flags;
    }

    /// <remarks>
    /// JsonLogic errors propagate to the caller. A result that doesn't resolve to a declared variant yields the default variant.
    /// </remarks>
    private static Func<EvaluationContext, string> BuildEvaluator(JsonNode? targeting, Dictionary<string, bool> variants, string defaultVariant)
    {
        // No targeting: every evaluation resolves to the default variant.
        if (targeting is null)
        {
            return _ => defaultVariant;
        }

        return context =>
        {
            var result = JsonLogic.Apply(targeting, BuildContextNode(context));

            // Only a string result names a variant; numbers, booleans, null or objects fall back
            // to the default variant.
            var variant = result is JsonValue value && value.TryGetValue<string>(out var resolved) ? resolved : null;

            return variant is not null && variants.ContainsKey(variant) ? variant : defaultVariant;
        };
    }

    /// <remarks>
    /// Serialises the targeting key and every context entry as top-level primitives.
    /// </remarks>
    private static JsonObject BuildContextNode(EvaluationContext? context)
    {
        var node = new JsonObject();

        if (context is null)
        {
            return node;
        }

        if (!string.IsNullOrEmpty(context.TargetingKey))
        {
            node["targetingKey"] = JsonValue.Create(context.TargetingKey);
        }

        foreach (var (key, value) in context.AsDictionary())
        {
            // Later entries overwrite the targetingKey set above if the context also holds a
            // "targetingKey" key.
            node[key] = ToJsonValue(value);
        }

        return node;
    }

    private static JsonValue? ToJsonValue(Value? value)
    {
        if (value is null || value.IsNull)
        {
            return null;
        }

        if (value.IsBoolean)
        {
            return JsonValue.Create(value.AsBoolean!.Value);
        }

        if (value.IsNumber)
        {
            // All numbers, integers included, are sent as doubles, so 3 becomes 3.0 for JsonLogic
            // comparisons.
            return JsonValue.Create(value.AsDouble!.Value);
        }

        if (value.IsDateTime)
        {
            // Date-times become round-trip ISO 8601 strings, for example
            // 2024-01-02T03:04:05.0000000Z.
            return JsonValue.Create(value.AsDateTime!.Value.ToString("O", CultureInfo.InvariantCulture));
        }

        // Structures, lists and strings all fall through here; non-string values yield a null
        // AsString.
        return JsonValue.Create(value.AsString);
    }

    private static Dictionary<string, bool> ParseBooleanVariants(JsonObject? variantsNode)
    {
        var variants = new Dictionary<string, bool>(StringComparer.Ordinal);
        if (variantsNode is null)
        {
            return variants;
        }

        foreach (var (name, valueNode) in variantsNode)
        {
            // Non-boolean variant values are dropped, so targeting that returns their name
            // resolves to the default variant.
            if (valueNode is JsonValue value && value.TryGetValue<bool>(out var boolean))
            {
                variants[name] = boolean;
            }
        }

        return variants;
    }

    private static string ReadEmbeddedConfiguration()
    {
        using var stream = typeof(FlagdProviderBootstrap).Assembly.GetManifestResourceStream(FlagResourceName)
            ?? throw new InvalidOperationException($"Embedded flag configuration '{FlagResourceName}' was not found.");

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
