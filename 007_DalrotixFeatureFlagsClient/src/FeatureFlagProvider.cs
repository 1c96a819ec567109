/*
 * Implements an OpenFeature provider that resolves each flag with one HTTP POST to a remote
 * resolve endpoint and turns the returned JSON value into the requested type. The five typed
 * resolve methods all call ResolveFlagAsync. It builds the request from the evaluation context
 * plus an enforced environment attribute, bounds the call with a per-attempt timeout, and
 * classifies the result as Found, NotFound or Error. Fallback turns anything other than Found into
 * the caller's default with an OpenFeature error type. The shared _failureLogged flag throttles
 * warnings across concurrent calls. The environment is detected once in the constructor and may be
 * replaced per call from the context when _honourContextEnvironment is set.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenFeature;
using OpenFeature.Constant;
using OpenFeature.Model;

namespace Dalrotix.FeatureFlags.Client;

public class FeatureFlagProvider : FeatureProvider
{
    /// <summary>
    /// Per-attempt timeout used when the constructor gets no timeout, or one that is zero or
    /// negative.
    /// </summary>
    private static readonly TimeSpan DefaultAttemptTimeout = TimeSpan.FromSeconds(2);

    // The evaluation context always carries the resolved running environment under this reserved key.
    internal const string EnvironmentAttribute = "environment";

    /// <summary>
    /// Holds 0 or 1 and is an int so Interlocked can swap it atomically; 1 means a failure warning
    /// was already written and no success has happened since.
    /// </summary>
    private int _failureLogged;
    private readonly HttpClient _httpClient;
    private readonly string _clientSecret;
    private readonly ILogger _logger;
    private readonly TimeSpan _attemptTimeout;
    private readonly string _environment;
    /// <summary>
    /// When true, ResolveEnvironmentFor may take the environment from the evaluation context
    /// instead of the detected one.
    /// </summary>
    private readonly bool _honourContextEnvironment;

    /// <summary>
    /// Variant and Value mean something only for Found; NotFound and Error carry an empty variant
    /// and a default JsonElement whose kind is Undefined.
    /// </summary>
    private readonly record struct ResolveOutcome(ResolveStatus Status, string Variant, JsonElement Value)
    {
        public static ResolveOutcome NotFound { get; } = new(ResolveStatus.NotFound, "", default);
        public static ResolveOutcome Error { get; } = new(ResolveStatus.Error, "", default);
    }

    private enum ResolveStatus { Found, NotFound, Error }

    public override Metadata GetMetadata() => new("Dalrotix.FeatureFlags");

    public FeatureFlagProvider(HttpClient httpClient, string clientSecret)
        : this(httpClient, clientSecret, null)
    {
    }

    public FeatureFlagProvider(
        HttpClient httpClient,
        string clientSecret,
        ILogger<FeatureFlagProvider>? logger,
        TimeSpan? attemptTimeout = null,
        string? environment = null,
        bool honourContextEnvironment = false)
    {
        _httpClient = httpClient;
        _clientSecret = clientSecret;
        _honourContextEnvironment = honourContextEnvironment;
        _logger = logger ?? NullLogger<FeatureFlagProvider>.Instance;
        // Comparing a nullable TimeSpan with a value is false when it is null, so null, zero and
        // negative inputs all fall back: FromMilliseconds(-1) gives 2 s.
        _attemptTimeout = attemptTimeout > TimeSpan.Zero ? attemptTimeout.Value : DefaultAttemptTimeout;
        // Detection runs once, so the environment stays fixed for the provider's lifetime; an
        // unrecognised configured name still resolves to some environment and only adds a warning.
        var detected = FeatureFlagEnvironment.Detect(environment);
        _environment = detected.Environment;
        if (detected.UnrecognisedName is { } unrecognised)
            _logger.LogWarning(
                "Feature-flags environment {ConfiguredEnvironment} from {EnvironmentSource} is not a recognised environment name; resolving as {ResolvedEnvironment}. Flags gated to another environment will not match.",
                unrecognised, detected.Source, _environment);
        else
            _logger.LogInformation(
                "Feature-flags resolving as environment {ResolvedEnvironment} (from {EnvironmentSource})",
                _environment, detected.Source);
    }

    public override async Task<ResolutionDetails<bool>> ResolveBooleanValueAsync(
        string flagKey,
        bool defaultValue,
        EvaluationContext? context = null,
        CancellationToken cancellationToken = default)
    {
        var (status, variant, value) = await ResolveFlagAsync(flagKey, context, cancellationToken).ConfigureAwait(false);
        if (status != ResolveStatus.Found)
            return Fallback(flagKey, defaultValue, status);
        // Only JSON true or false under "enabled" counts; a missing property or a string like
        // "true" falls through to the default without an error type.
        if (value.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.True)
            return new ResolutionDetails<bool>(flagKey, true, variant: variant);
        if (value.TryGetProperty("enabled", out var disabled) && disabled.ValueKind == JsonValueKind.False)
            return new ResolutionDetails<bool>(flagKey, false, variant: variant);
        return new ResolutionDetails<bool>(flagKey, defaultValue, variant: variant);
    }

    public override async Task<ResolutionDetails<string>> ResolveStringValueAsync(
        string flagKey,
        string defaultValue,
        EvaluationContext? context = null,
        CancellationToken cancellationToken = default)
    {
        var (status, variant, value) = await ResolveFlagAsync(flagKey, context, cancellationToken).ConfigureAwait(false);
        if (status != ResolveStatus.Found)
            return Fallback(flagKey, defaultValue, status);
        // Returns the first string-valued property in document order, whatever its name:
        // {"a":1,"b":"x","c":"y"} gives "x".
        foreach (var kvp in value.EnumerateObject())
        {
            if (kvp.Value.ValueKind == JsonValueKind.String)
                return new ResolutionDetails<string>(flagKey, kvp.Value.GetString()!, variant: variant);
        }
        return new ResolutionDetails<string>(flagKey, defaultValue, variant: variant);
    }

    public override async Task<ResolutionDetails<int>> ResolveIntegerValueAsync(
        string flagKey,
        int defaultValue,
        EvaluationContext? context = null,
        CancellationToken cancellationToken = default)
    {
        var (status, variant, value) = await ResolveFlagAsync(flagKey, context, cancellationToken).ConfigureAwait(false);
        if (status != ResolveStatus.Found)
            return Fallback(flagKey, defaultValue, status);
        foreach (var kvp in value.EnumerateObject())
        {
            // TryGetInt32 rejects fractions and values outside int range, so those are skipped in
            // favour of a later number: {"big":3000000000,"n":7} gives 7.
            if (kvp.Value.ValueKind == JsonValueKind.Number && kvp.Value.TryGetInt32(out var v))
                return new ResolutionDetails<int>(flagKey, v, variant: variant);
        }
        return new ResolutionDetails<int>(flagKey, defaultValue, variant: variant);
    }

    public override async Task<ResolutionDetails<double>> ResolveDoubleValueAsync(
        string flagKey,
        double defaultValue,
        EvaluationContext? context = null,
        CancellationToken cancellationToken = default)
    {
        var (status, variant, value) = await ResolveFlagAsync(flagKey, context, cancellationToken).ConfigureAwait(false);
        if (status != ResolveStatus.Found)
            return Fallback(flagKey, defaultValue, status);
        foreach (var kvp in value.EnumerateObject())
        {
            // Takes the first numeric property in document order; its name does not matter.
            if (kvp.Value.ValueKind == JsonValueKind.Number && kvp.Value.TryGetDouble(out var v))
                return new ResolutionDetails<double>(flagKey, v, variant: variant);
        }
        return new ResolutionDetails<double>(flagKey, defaultValue, variant: variant);
    }

    public override async Task<ResolutionDetails<Value>> ResolveStructureValueAsync(
        string flagKey,
        Value defaultValue,
        EvaluationContext? context = null,
        CancellationToken cancellationToken = default)
    {
        var (status, variant, value) = await ResolveFlagAsync(flagKey, context, cancellationToken).ConfigureAwait(false);
        if (status != ResolveStatus.Found)
            return Fallback(flagKey, defaultValue, status);
        // Unlike the scalar methods, this keeps every property of the returned value, converted
        // recursively.
        var dict = ConvertJsonToDict(value);
        var structure = new Structure(dict);
        return new ResolutionDetails<Value>(flagKey, new Value(structure), variant: variant);
    }

    /// <summary>
    /// NotFound becomes FlagNotFound; every other non-Found status becomes General.
    /// </summary>
    private static ResolutionDetails<T> Fallback<T>(string flagKey, T defaultValue, ResolveStatus status) =>
        status == ResolveStatus.NotFound
            ? new ResolutionDetails<T>(flagKey, defaultValue, ErrorType.FlagNotFound, "Flag not found")
            : new ResolutionDetails<T>(flagKey, defaultValue, ErrorType.General, "Feature flag provider error");

    private async Task<ResolveOutcome> ResolveFlagAsync(
        string flagKey,
        EvaluationContext? context,
        CancellationToken cancellationToken)
    {
        // Reason starts as "failure", so HTTP errors, a null body and exceptions are recorded as
        // failures unless a later line overwrites it.
        var started = Stopwatch.GetTimestamp();
        var reason = "failure";
        // The linked token fires on caller cancellation or on the timeout. Either one surfaces as
        // an exception that the catch below turns into Error.
        using var timeoutCts = new CancellationTokenSource(_attemptTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        try
        {
            // Only one flag is requested per call, named by prefixing "flags/" to the key.
            var body = new
            {
                flags = new[] { "flags/" + flagKey },
                context = BuildContext(context),
                client_secret = _clientSecret,
                apply = true,
            };

            var response = await _httpClient.PostAsJsonAsync("/api/v1/flags:resolve", body, linked.Token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // Interlocked.Exchange (not ||=): log the first failure, then stay quiet until a resolve
                // succeeds — one warning per failure episode, not one per flag evaluation.
                if (Interlocked.Exchange(ref _failureLogged, 1) == 0)
                    _logger.LogWarning("Feature flag resolve returned HTTP {StatusCode}", (int)response.StatusCode);
                return ResolveOutcome.Error;
            }

            // The document is disposed when the method returns, which is why the value is cloned
            // before it is handed back.
            using var doc = await response.Content.ReadFromJsonAsync<JsonDocument>(linked.Token).ConfigureAwait(false);
            if (doc is null)
                return ResolveOutcome.Error;

            // A missing "resolvedFlags" property throws KeyNotFoundException, which the catch
            // turns into Error.
            var resolvedFlags = doc.RootElement.GetProperty("resolvedFlags");
            if (resolvedFlags.GetArrayLength() == 0)
            {
                // An empty array means the server answered, so the failure throttle is reset even
                // though the flag is reported as not found.
                Interlocked.Exchange(ref _failureLogged, 0);
                reason = "not_found";
                return ResolveOutcome.NotFound;
            }

            // Only the first entry is read because the request named a single flag.
            var flag = resolvedFlags[0];
            var variant = flag.GetProperty("variant").GetString() ?? "";
            var value = flag.GetProperty("value").Clone();
            Interlocked.Exchange(ref _failureLogged, 0);
            reason = "remote";
            return new ResolveOutcome(ResolveStatus.Found, variant, value);
        }
        catch (Exception)
        {
            if (Interlocked.Exchange(ref _failureLogged, 1) == 0)
                _logger.LogWarning("Feature flag resolve failed");
            return ResolveOutcome.Error;
        }
        finally
        {
            // Runs in finally so every attempt is timed, with reason "remote", "not_found" or
            // "failure".
            FeatureFlagsTelemetry.RecordRemote(started, reason);
        }
    }

    private Dictionary<string, object?> BuildContext(EvaluationContext? context)
    {
        // Keys compare ordinally; a context entry named "targeting_key" overwrites the targeting
        // key, because it is assigned later.
        var dict = new Dictionary<string, object?>(StringComparer.Ordinal);

        if (context is not null)
        {
            if (context.TargetingKey is not null)
                dict["targeting_key"] = context.TargetingKey;

            foreach (var kvp in context)
                dict[kvp.Key] = kvp.Value?.AsObject;
        }

        // Always sent, always set last, so it overrides any caller-supplied value.
        dict[EnvironmentAttribute] = ResolveEnvironmentFor(dict);
        return dict;
    }

    private string ResolveEnvironmentFor(Dictionary<string, object?> dict)
    {
        // With the option off, the detected environment is used whatever the context says.
        if (_honourContextEnvironment)
        {
            // An "environment" the app already put in the context is a deliberate request, not a spoof
            // attempt. Honour it only when it names an environment the host detection itself recognises
            // as a known name.
            if (dict.GetValueOrDefault(EnvironmentAttribute) is string candidate
                && !string.IsNullOrWhiteSpace(candidate)
                && FeatureFlagEnvironment.Detect(candidate) is { UnrecognisedName: null, Source: "host" } requested)
            {
                return requested.Environment;
            }
        }

        return _environment;
    }

    private static Dictionary<string, Value> ConvertJsonToDict(JsonElement element)
    {
        // Property names compare ordinally; if a JSON object repeats a name, the later value wins.
        var dict = new Dictionary<string, Value>(StringComparer.Ordinal);
        foreach (var prop in element.EnumerateObject())
        {
            dict[prop.Name] = ConvertJsonToValue(prop.Value);
        }
        return dict;
    }

    /// <summary>
    /// Every number becomes a double, so 3 comes back as 3.0; null and any other kind become an
    /// empty Value, and arrays and objects convert recursively.
    /// </summary>
    private static Value ConvertJsonToValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => new Value(element.GetString()),
        JsonValueKind.Number => new Value(element.GetDouble()),
        JsonValueKind.True => new Value(true),
        JsonValueKind.False => new Value(false),
        JsonValueKind.Object => new Value(new Structure(ConvertJsonToDict(element))),
        JsonValueKind.Array => new Value(element.EnumerateArray().Select(ConvertJsonToValue).ToList()),
        _ => new Value()
    };
}
