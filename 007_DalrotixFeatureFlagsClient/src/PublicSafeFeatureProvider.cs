using System.Collections.Frozen;
using OpenFeature;
using OpenFeature.Constant;
using OpenFeature.Model;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// The second public-domain layer: an OpenFeature provider decorator that filters <em>which</em> flags are readable at all.
/// Validation being client-side makes this mandatory — with the decorator removed the platform key is in the browser and any key is
/// resolvable, including internal, server-only flags. Keys off the allowlist never reach the inner provider, so serving degrades to
/// the caller's <c>defaultValue</c>. The first layer is the domain's low-level permission, which holds the platform read-set itself.
/// </summary>
public sealed class PublicSafeFeatureProvider : FeatureProvider
{
    private readonly FeatureProvider _inner;
    private readonly FrozenSet<string> _allowlist;

    public PublicSafeFeatureProvider(FeatureProvider inner, IReadOnlyCollection<string> allowlist)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        ArgumentNullException.ThrowIfNull(allowlist);
        // The set is copied and frozen once, so later changes to the options list do not alter
        // this instance. Matching is ordinal and case-sensitive.
        _allowlist = allowlist.ToFrozenSet(StringComparer.Ordinal);
    }

    public override Metadata GetMetadata() => new("PublicSafeFeatureProvider");

    public override Task<ResolutionDetails<bool>> ResolveBooleanValueAsync(string flagKey, bool defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default) =>
        _allowlist.Contains(flagKey)
            ? _inner.ResolveBooleanValueAsync(flagKey, defaultValue, context, cancellationToken)
            : Task.FromResult(Blocked(flagKey, defaultValue));

    public override Task<ResolutionDetails<string>> ResolveStringValueAsync(string flagKey, string defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default) =>
        _allowlist.Contains(flagKey)
            ? _inner.ResolveStringValueAsync(flagKey, defaultValue, context, cancellationToken)
            : Task.FromResult(Blocked(flagKey, defaultValue));

    public override Task<ResolutionDetails<int>> ResolveIntegerValueAsync(string flagKey, int defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default) =>
        _allowlist.Contains(flagKey)
            ? _inner.ResolveIntegerValueAsync(flagKey, defaultValue, context, cancellationToken)
            : Task.FromResult(Blocked(flagKey, defaultValue));

    public override Task<ResolutionDetails<double>> ResolveDoubleValueAsync(string flagKey, double defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default) =>
        _allowlist.Contains(flagKey)
            ? _inner.ResolveDoubleValueAsync(flagKey, defaultValue, context, cancellationToken)
            : Task.FromResult(Blocked(flagKey, defaultValue));

    public override Task<ResolutionDetails<Value>> ResolveStructureValueAsync(string flagKey, Value defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default) =>
        _allowlist.Contains(flagKey)
            ? _inner.ResolveStructureValueAsync(flagKey, defaultValue, context, cancellationToken)
            : Task.FromResult(Blocked(flagKey, defaultValue));

    /// <summary>
    /// A blocked key reports no error and the default reason, so a caller cannot tell a blocked key
    /// apart from one that is simply unset.
    /// </summary>
    private static ResolutionDetails<T> Blocked<T>(string flagKey, T defaultValue) =>
        new(flagKey, defaultValue, ErrorType.None, Reason.Default);
}
