using OpenFeature;
using OpenFeature.Constant;
using OpenFeature.Model;
using System.Collections.Frozen;

namespace Dalrotix.FeatureFlags.Client;

/// <summary>
/// In-memory, non-caching <see cref="FeatureProvider"/> backed by a frozen snapshot of flag
/// values.
/// <para>
/// Resolves a fixed, point-in-time set of boolean flags with <b>no</b> network I/O and
/// <b>no</b> cache. Pin a new snapshot to pick up changed flags.
/// </para>
/// <para>
/// Flags not present in the snapshot, and all non-boolean flags, resolve to the supplied
/// default.
/// </para>
/// </summary>
public sealed class SnapshotFeatureProvider : FeatureProvider
{
    /// <summary>
    /// Replaced as a whole by Pin and never mutated, so readers need no lock.
    /// </summary>
    private FrozenDictionary<string, bool> _snapshot = FrozenDictionary<string, bool>.Empty;

    public override Metadata GetMetadata() => new("SnapshotFeatureProvider");

    /// <summary>Pins the resolved snapshot.</summary>
    public void Pin(IReadOnlyDictionary<string, bool> flags)
    {
        ArgumentNullException.ThrowIfNull(flags);
        // The keys are copied into an ordinally compared frozen dictionary. Later changes to the
        // caller's dictionary have no effect, and lookups are case-sensitive whatever comparer the
        // input used.
        var frozen = flags.ToFrozenDictionary(StringComparer.Ordinal);
        // Volatile write, so readers on other threads observe a complete, immutable snapshot.
        Volatile.Write(ref _snapshot, frozen);
    }

    public override Task<ResolutionDetails<bool>> ResolveBooleanValueAsync(string flagKey, bool defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default)
    {
        // The snapshot is read once per call, so a lookup never mixes two pinned snapshots. Before
        // any Pin, the snapshot is empty and every flag resolves to its default.
        if (Volatile.Read(ref _snapshot).TryGetValue(flagKey, out var v))
        {
            return Task.FromResult(new ResolutionDetails<bool>(flagKey,
                v, ErrorType.None, "STATIC", v ? "true" : "false"));
        }

        return Task.FromResult(Default(flagKey, defaultValue));
    }

    public override Task<ResolutionDetails<string>> ResolveStringValueAsync(string flagKey, string defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => Task.FromResult(Default(flagKey, defaultValue));

    public override Task<ResolutionDetails<int>> ResolveIntegerValueAsync(string flagKey, int defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => Task.FromResult(Default(flagKey, defaultValue));

    public override Task<ResolutionDetails<double>> ResolveDoubleValueAsync(string flagKey, double defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => Task.FromResult(Default(flagKey, defaultValue));

    public override Task<ResolutionDetails<Value>> ResolveStructureValueAsync(string flagKey, Value defaultValue,
        EvaluationContext? context = null, CancellationToken cancellationToken = default)
        => Task.FromResult(Default(flagKey, defaultValue));

    /// <summary>
    /// Absent and non-boolean flags report no error, with reason "DEFAULT", so callers cannot tell
    /// them apart from a deliberate default.
    /// </summary>
    private static ResolutionDetails<T> Default<T>(string flagKey, T defaultValue)
        => new(flagKey, defaultValue, ErrorType.None, "DEFAULT");
}
