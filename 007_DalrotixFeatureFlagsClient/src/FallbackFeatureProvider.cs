/*
 * Wraps two OpenFeature providers so that each flag resolution tries the primary first and, on an
 * error result or an exception, repeats the same request against the fallback. All five typed
 * resolve methods pass through one generic ResolveAsync. Each hands it a lambda that binds the
 * flag key, default value and context, so both providers receive the same arguments.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using OpenFeature;
using OpenFeature.Constant;
using OpenFeature.Model;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// Resolves through the primary provider and, when it fails (throws or answers with an error), through
/// the fallback provider instead.
/// </summary>
public sealed class FallbackFeatureProvider : FeatureProvider
{
    private readonly FeatureProvider _primary;
    private readonly FeatureProvider _fallback;
    private readonly ILogger _logger;

    public FallbackFeatureProvider(FeatureProvider primary, FeatureProvider fallback, ILogger<FallbackFeatureProvider>? logger = null)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        _fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        // The logger is optional. Without one, the no-op NullLogger is used, so the log calls
        // below need no null checks.
        _logger = logger ?? (ILogger)NullLogger<FallbackFeatureProvider>.Instance;
    }

    public override Metadata GetMetadata() => new("FallbackFeatureProvider");

    public override Task<ResolutionDetails<bool>> ResolveBooleanValueAsync(string flagKey, bool defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => ResolveAsync(flagKey, (p, ct) => p.ResolveBooleanValueAsync(flagKey, defaultValue, context, ct), cancellationToken);

    public override Task<ResolutionDetails<string>> ResolveStringValueAsync(string flagKey, string defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => ResolveAsync(flagKey, (p, ct) => p.ResolveStringValueAsync(flagKey, defaultValue, context, ct), cancellationToken);

    public override Task<ResolutionDetails<int>> ResolveIntegerValueAsync(string flagKey, int defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => ResolveAsync(flagKey, (p, ct) => p.ResolveIntegerValueAsync(flagKey, defaultValue, context, ct), cancellationToken);

    public override Task<ResolutionDetails<double>> ResolveDoubleValueAsync(string flagKey, double defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => ResolveAsync(flagKey, (p, ct) => p.ResolveDoubleValueAsync(flagKey, defaultValue, context, ct), cancellationToken);

    public override Task<ResolutionDetails<Value>> ResolveStructureValueAsync(string flagKey, Value defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => ResolveAsync(flagKey, (p, ct) => p.ResolveStructureValueAsync(flagKey, defaultValue, context, ct), cancellationToken);

    /// <summary>
    /// The request arrives as a delegate over the provider, so the same call can be replayed on the
    /// fallback. The caller's token goes to both attempts.
    /// </summary>
    private async Task<ResolutionDetails<T>> ResolveAsync<T>(string flagKey,
        Func<FeatureProvider, CancellationToken, Task<ResolutionDetails<T>>> resolve, CancellationToken cancellationToken)
    {
        try
        {
            var primary = await resolve(_primary, cancellationToken).ConfigureAwait(false);
            // Any ErrorType other than None counts as a failure even though the primary answered.
            // Its result is dropped and the fallback's result is returned instead.
            if (primary.ErrorType == ErrorType.None)
            {
                return primary;
            }

            _logger.LogDebug("Feature flag {FlagKey} unresolved by {Provider} ({ErrorType}); using the fallback provider",
                flagKey, _primary.GetMetadata()?.Name, primary.ErrorType);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested by the caller is rethrown rather than trying the fallback. An
            // OperationCanceledException raised while the caller's token is not cancelled falls to
            // the catch below and is handled as a failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Feature flag {FlagKey} failed on {Provider}; using the fallback provider",
                flagKey, _primary.GetMetadata()?.Name);
        }

        // The fallback's answer is returned as it is, including any error it reports. An exception
        // it throws is not caught here.
        return await resolve(_fallback, cancellationToken).ConfigureAwait(false);
    }
}
