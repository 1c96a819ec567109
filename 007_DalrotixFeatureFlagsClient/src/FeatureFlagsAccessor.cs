using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenFeature;
using OpenFeature.Model;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// The per-domain evaluation handle (<see cref="IFeatureFlags"/>). Evaluation is decoupled from acquisition on both sides:
/// <list type="bullet">
/// <item>
/// <description>
/// <b>Acquisition is the <em>caller's</em> concern.</b> Two overloads — <c>IsEnabledAsync(key, ct)</c> derives the context from
/// the resolved <see cref="IFlagContextProvider"/> (anonymous ⇒ <see cref="EvaluationContext.Empty"/>), while
/// <c>IsEnabledAsync(key, context, ct)</c> takes a concrete context the caller acquired. Acquisition failures (e.g. an antiforgery
/// exception) are the caller's to make non-fatal — the accessor is calling-convention-agnostic, so a public surface (no antiforgery)
/// brings its own non-throwing flags model, while a surface reusing an antiforgery-validating SDK must acquire
/// defensively itself.
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>The accessor is thin and honest.</b> It adds nothing the OpenFeature API doesn't, and it owns one guarantee: it <b>never
/// throws</b> to its caller (see <see cref="IsEnabledAsync"/>).
/// </description>
/// </item>
/// </list>
/// Soft deps: logging is optional, settled here by falling back to <see cref="NullLogger{TCategoryName}"/>, and it
/// pulls in no auth/serving machinery.
/// </summary>
public sealed class FeatureFlagsAccessor : IFeatureFlags
{
    private readonly string _domain;
    private readonly IFlagContextProvider? _contextProvider;
    private readonly ILogger _logger;

    /// <param name="domain">The OpenFeature domain this handle evaluates — the same name <c>AddFeatureFlags</c> was keyed by.</param>
    /// <param name="contextProvider">
    /// The per-domain context strategy. <see langword="null"/> only for the <see cref="IsEnabledAsync(string, CancellationToken)"/>
    /// overload, which is never used on this handle in in-tree registrations: <c>AddFeatureFlags</c> registers a concrete
    /// <see cref="AnonymousFlagContextProvider"/> (no context), and <c>AddFeatureFlagsAccessor</c> is only reachable after the caller
    /// registered its own provider via <c>WithContextProvider</c>. So a caller-supplied acquisition is always pre-validated — no
    /// null-provider path is reachable in-tree. The public overload resolves an anonymous ⇒ <see cref="EvaluationContext.Empty"/>
    /// defensively; the <see cref="IsEnabledAsync(string, EvaluationContext, CancellationToken)"/> overload does not.
    /// </param>
    /// <param name="logger">Optional — falls back to <see cref="NullLogger{TCategoryName}"/>.</param>
    public FeatureFlagsAccessor(string domain, IFlagContextProvider? contextProvider = null, ILogger<FeatureFlagsAccessor>? logger = null)
    {
        // The domain keys the OpenFeature client and the keyed registrations, so an empty or
        // whitespace name is rejected at construction.
        ArgumentException.ThrowIfNullOrWhiteSpace(domain);
        _domain = domain;
        _contextProvider = contextProvider;
        _logger = logger ?? NullLogger<FeatureFlagsAccessor>.Instance;
    }

    /// <inheritdoc />
    public string Domain => _domain;

    /// <inheritdoc />
    public Task<bool> IsEnabledAsync(string key, CancellationToken cancellationToken = default)
    {
        // A blank key resolves to off without touching the context provider or OpenFeature.
        if (string.IsNullOrWhiteSpace(key))
        {
            return Task.FromResult(false);
        }

        // Context acquisition is the provider's concern, fused with (not separate from) evaluation here — so it happens before
        // any await, still inside the contract. An acquisition failure (e.g. an antiforgery exception) degrades to the safe caller
        // default rather than throwing: the accessor is calling-convention-agnostic, so a public surface brings its own non-throwing
        // flags shape while a surface reusing an antiforgery-validating SDK acquires defensively itself.
        EvaluationContext context;
        try
        {
            // With no context provider, or one returning null, evaluation runs with the empty
            // context.
            context = _contextProvider?.GetContext() ?? EvaluationContext.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Building the evaluation context for feature flag {FlagKey} on domain {Domain} failed; treating it as disabled", key, _domain);
            // A pending cancellation takes priority over the off answer, so a cancelled caller
            // still sees the cancellation.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(false);
        }

        return IsEnabledAsync(key, context, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> IsEnabledAsync(string key, EvaluationContext context, CancellationToken cancellationToken = default)
    {
        // The context overload repeats the blank-key check because callers can reach it directly.
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        // Every failure except the caller's own cancellation ends as false, so this method never
        // throws anything else.
        try
        {
            // EvaluationContext.Empty for anonymous — the two-arg GetBooleanValueAsync rejects null; never the shared apiContext form.
            var enabled = await global::OpenFeature.Api.Instance.GetClient(_domain)
                .GetBooleanValueAsync(key, defaultValue: false, context ?? EvaluationContext.Empty, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // A cancellation that surfaced without throwing still reaches the caller (CancellationToken.ThrowIfCancellationRequested is the host convention).
            cancellationToken.ThrowIfCancellationRequested();
            return enabled;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw; // honour the caller's cancellation
        }
        catch (Exception ex)
        {
            // The warning is the only trace of the failure, because the caller receives a plain
            // false.
            _logger.LogWarning(ex, "Evaluating feature flag {FlagKey} on domain {Domain} failed; treating it as disabled", key, _domain);
            return false; // bool false = flag off; nothing leaks upward
        }
    }
}
