using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenFeature;
using OpenFeature.Constant;
using OpenFeature.Model;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// Decorator that adds in-memory caching with a fail-safe stale policy and request coalescing.
/// While the last-good value is fresh it is served immediately. Once it elapses, a single remote refresh is shared by
/// concurrent calls for the same flag and context. A provider failure never replaces a useful value: the last-good
/// value is served until its stale window ends, after which the default is reported as unavailable.
/// Cache keys include the evaluation context so principals stay isolated.
/// </summary>
public sealed class CachingFeatureProvider : FeatureProvider
{
    private readonly FeatureProvider _inner;
    private readonly IMemoryCache _cache;
    private readonly TimeSpan _cacheTtl;
    private readonly TimeSpan _staleTtl;
    private readonly ILogger _logger;
    private readonly TimeProvider _timeProvider;
    private readonly Lock _entryCreationGate = new();

    public CachingFeatureProvider(
        FeatureProvider inner,
        IMemoryCache cache,
        TimeSpan cacheTtl,
        TimeSpan staleTtl,
        ILogger<CachingFeatureProvider>? logger = null,
        TimeProvider? timeProvider = null)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _cacheTtl = cacheTtl;
        _staleTtl = staleTtl;
        _logger = logger ?? (ILogger)NullLogger<CachingFeatureProvider>.Instance;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public override Metadata GetMetadata() => _inner.GetMetadata() ?? new Metadata("CachingFeatureProvider");

    public override Task<ResolutionDetails<bool>> ResolveBooleanValueAsync(string flagKey, bool defaultValue, EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => ResolveCachedAsync("bool", flagKey, defaultValue, context,
            ct => _inner.ResolveBooleanValueAsync(flagKey, defaultValue, context, ct), cancellationToken);

    public override Task<ResolutionDetails<string>> ResolveStringValueAsync(string flagKey, string defaultValue, EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => ResolveCachedAsync("string", flagKey, defaultValue, context,
            ct => _inner.ResolveStringValueAsync(flagKey, defaultValue, context, ct), cancellationToken);

    public override Task<ResolutionDetails<int>> ResolveIntegerValueAsync(string flagKey, int defaultValue, EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => ResolveCachedAsync("int", flagKey, defaultValue, context,
            ct => _inner.ResolveIntegerValueAsync(flagKey, defaultValue, context, ct), cancellationToken);

    public override Task<ResolutionDetails<double>> ResolveDoubleValueAsync(string flagKey, double defaultValue, EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => ResolveCachedAsync("double", flagKey, defaultValue, context,
            ct => _inner.ResolveDoubleValueAsync(flagKey, defaultValue, context, ct), cancellationToken);

    public override Task<ResolutionDetails<Value>> ResolveStructureValueAsync(string flagKey, Value defaultValue, EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => ResolveCachedAsync("structure", flagKey, defaultValue, context,
            ct => _inner.ResolveStructureValueAsync(flagKey, defaultValue, context, ct), cancellationToken);


    private Task<ResolutionDetails<T>> ResolveCachedAsync<T>(string typeTag, string flagKey, T defaultValue, EvaluationContext? context,
        Func<CancellationToken, Task<ResolutionDetails<T>>> inner, CancellationToken cancellationToken)
    {
        var key = BuildCacheKey(typeTag, flagKey, context);
        return GetOrCreateEntry<T>(key).ResolveAsync(inner, defaultValue, flagKey, _cacheTtl, _staleTtl, _timeProvider, _logger, cancellationToken);
    }

    private sealed class CacheEntry<T>
    {
        private readonly Lock _gate = new();
        private ResolutionDetails<T>? _lastGood;
        private long _freshUntilTicks;
        private long _staleUntilTicks;
        private long _negativeUntilTicks;
        private bool _staleWarned;
        private Task<(ResolutionDetails<T>, string)>? _inFlight;

        // The refresh is started under the lock and runs under CancellationToken.None: cancelling one caller must not
        // fail every coalesced caller. Each caller's wait still observes its own token.
        public async Task<ResolutionDetails<T>> ResolveAsync(
            Func<CancellationToken, Task<ResolutionDetails<T>>> inner,
            T defaultValue, string flagKey, TimeSpan cacheTtl, TimeSpan staleTtl,
            TimeProvider clock, ILogger logger, CancellationToken cancellationToken)
        {
            Task<(ResolutionDetails<T> Result, string Source)> running;
            lock (_gate)
            {
                var now = clock.GetUtcNow().UtcTicks;
                if (_lastGood is { } fresh && now < _freshUntilTicks)
                {
                    FeatureFlagsTelemetry.RecordEvaluation("cache");
                    return fresh;
                }
                // When no value has ever resolved, the default is served until the negative window
                // ends. This stops every call from hitting a provider that is down.
                if (_lastGood is null && now < _negativeUntilTicks)
                {
                    FeatureFlagsTelemetry.RecordEvaluation("default");
                    return Unavailable(flagKey, defaultValue);
                }
                // Only one refresh runs at a time for each entry. Callers that arrive while it is
                // running await the same task.
                _inFlight ??= RefreshAsync(inner, defaultValue, flagKey, cacheTtl, staleTtl, clock, logger);
                running = _inFlight;
            }
            var (result, source) = await running.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Every caller that consumed this result records its outcome, including coalesced callers.
            FeatureFlagsTelemetry.RecordEvaluation(source);
            return result;
        }

        private async Task<(ResolutionDetails<T> Result, string Source)> RefreshAsync(
            Func<CancellationToken, Task<ResolutionDetails<T>>> inner,
            T defaultValue, string flagKey, TimeSpan cacheTtl, TimeSpan staleTtl,
            TimeProvider clock, ILogger logger)
        {
            // Yielding here keeps the provider call from running synchronously while the caller
            // still holds _gate.
            await Task.Yield();
            ResolutionDetails<T>? result = null;
            var failed = false;
            try
            {
                result = await inner(CancellationToken.None).ConfigureAwait(false);
                failed = IsProviderFailure(result.ErrorType);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Feature flag provider call failed for {FlagKey}", flagKey);
                failed = true;
            }
            var now = clock.GetUtcNow();
            lock (_gate)
            {
                try
                {
                    // _inFlight is cleared under the same lock as the commit. A caller that
                    // arrives after this point therefore sees the new deadlines instead of joining
                    // a task that has already finished.
                    return Commit(result, failed, now, defaultValue, flagKey, cacheTtl, staleTtl, logger);
                }
                finally
                {
                    _inFlight = null;
                }
            }
        }

        private (ResolutionDetails<T> Result, string Source) Commit(
            ResolutionDetails<T>? result, bool failed, DateTimeOffset now,
            T defaultValue, string flagKey, TimeSpan cacheTtl, TimeSpan staleTtl, ILogger logger)
        {
            if (!failed && result is not null)
            {
                _lastGood = result;
                _freshUntilTicks = now.Add(cacheTtl).UtcTicks;
                // Both windows are measured from the commit time. For example, with cacheTtl=30s
                // and staleTtl=10m, the value is fresh for 30s and can still back a failure for up
                // to 10m.
                _staleUntilTicks = now.Add(staleTtl).UtcTicks;
                _negativeUntilTicks = 0;
                _staleWarned = false;
                return (result, "remote");
            }

            // Once the stale window has ended, the last-good value is discarded and the default is
            // served from then on.
            if (_lastGood is { } stale && now.UtcTicks < _staleUntilTicks)
            {
                // Friendly-fail: keep serving the last known value rather than surprising callers with the default.
                // Warn once per stale window so an ongoing outage is not logged on every flag evaluation.
                if (!_staleWarned)
                {
                    logger.LogWarning("Serving stale feature flag {FlagKey} after provider failure (stale window {StaleTtl})",
                        flagKey, staleTtl);
                    _staleWarned = true;
                }
                // Pushing the fresh deadline forward makes the stale value act as fresh for one
                // more cacheTtl. With cacheTtl=30s, retries happen at most every 30s during an
                // outage, until _staleUntilTicks is reached.
                _freshUntilTicks = now.Add(cacheTtl).UtcTicks;
                return (stale, "stale");
            }

            _lastGood = null;
            _negativeUntilTicks = now.Add(cacheTtl).UtcTicks;
            return (Unavailable(flagKey, defaultValue), "default");
        }

        // A failed provider call is not the flag's value: report the default as unavailable so callers can tell it
        // from a resolved flag.
        private static ResolutionDetails<T> Unavailable(string flagKey, T defaultValue)
            => new(flagKey, defaultValue, ErrorType.ProviderNotReady, "ERROR", null, "Feature flag provider unavailable");

        // A "failed provider call" means an unavailable or erroneous transport — for these types ProviderNotReady (the
        // provider could not be reached) or General (transport/unknown error). It does NOT cover value-type mismatches
        // (TypeMismatch), flag-not-found variants (FlagNotFound), or string parse errors (ParseError): those are
        // evaluation problems reported by the provider that we treat as an informative result rather than an
        // availability failure, so they are cached normally rather than negatively/stalely.
        private static bool IsProviderFailure(ErrorType errorType)
            => errorType is ErrorType.ProviderNotReady or ErrorType.General;
    }

    private CacheEntry<T> GetOrCreateEntry<T>(string key)
    {
        if (_cache.TryGetValue(key, out var value) && value is CacheEntry<T> existing)
            return existing;

        lock (_entryCreationGate)
        {
            // The lookup is repeated under the creation gate so that two racing callers cannot
            // install separate entries for the same key. A key holding a CacheEntry of another T
            // gets replaced.
            if (_cache.TryGetValue(key, out value) && value is CacheEntry<T> concurrentExisting)
                return concurrentExisting;

            var entry = new CacheEntry<T>();
            // The entry expires once it has gone unused for staleTtl, so a value refreshed late in
            // the entry's life still backs failures for its whole stale window.
            _cache.Set(key, entry, new MemoryCacheEntryOptions { SlidingExpiration = _staleTtl });
            return entry;
        }
    }

    // Key includes principal targeting key (when set) plus a deterministic rendering of remaining evaluation context,
    // so different tenants do not share cache entries while same-user evaluations can be coalesced.
    private static string BuildCacheKey(string typeTag, string flagKey, EvaluationContext? context)
    {
        var sb = new StringBuilder();
        // The separators are 0x1F between fields and 0x1E between context pairs. They keep
        // concatenated parts such as ("ab","c") and ("a","bc") from producing the same key.
        sb.Append(typeTag).Append('\x1f').Append(flagKey).Append('\x1f');
        sb.Append(context?.TargetingKey ?? string.Empty).Append('\x1f');
        if (context is not null)
        {
            // Keys are sorted ordinally, so the same context always hashes to the same key no
            // matter what order it was inserted in.
            foreach (var kvp in context.AsDictionary().OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append(kvp.Key).Append('=').Append(RenderValue(kvp.Value)).Append('\x1e');
        }
        // Hashing keeps the cache key a fixed 64 hex characters and keeps raw context values out
        // of it.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private static string RenderValue(Value value)
    {
        if (value.IsNull) return "null";
        if (value.IsBoolean) return value.AsBoolean == true ? "b:true" : "b:false";
        if (value.IsString) return "s:" + value.AsString;
        // The "R" format with the invariant culture renders numbers so they round-trip, with the
        // same output on every machine locale.
        if (value.IsNumber) return "n:" + value.AsDouble!.Value.ToString("R", CultureInfo.InvariantCulture);
        // Datetimes are converted to UTC first, so the same instant in different offsets produces
        // the same key.
        if (value.IsDateTime) return "d:" + value.AsDateTime!.Value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        if (value.IsList) return "[" + string.Join(",", value.AsList!.Select(RenderValue)) + "]";
        if (value.IsStructure)
            return "{" + string.Join(",", value.AsStructure!.AsDictionary().OrderBy(k => k.Key, StringComparer.Ordinal)
                .Select(k => k.Key + ":" + RenderValue(k.Value))) + "}";
        // Any value kind not handled above renders as "?", so such values do not tell contexts
        // apart.
        return "?";
    }
}
